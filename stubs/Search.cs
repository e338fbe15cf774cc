// Stand-in for the host program's Nonlinear.Lcms.Search library, which cannot be had outside the
// host: the protein, peptide and mass types that the readers build, with only the members they call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nonlinear.Lcms.Search
{
    public class ProteinInformation
    {
        public ProteinInformation(string accession, string description, double mass)
        {
            Accession = accession;
            Description = description;
            Mass = mass;
        }

        /// <summary>
        /// A protein known only by its accession: no description, and mass -1 (unknown).
        /// </summary>
        public ProteinInformation(string accession) : this(accession, null, -1)
        {
        }

        public string Accession { get; }
        public string Description { get; set; }
        public double Mass { get; set; }
    }

    public class PeptideModification
    {
        /// <summary>
        /// Position is 0-based: -1 is the n-terminus and the sequence length the c-terminus.
        /// </summary>
        public PeptideModification(string name, int position)
        {
            Name = name;
            Position = position;
        }

        public string Name { get; }
        public int Position { get; }
    }

    public class PeptideSequence
    {
        /// <summary>
        /// The modifications are copied at once, so a lazy sequence is read while its source is open.
        /// </summary>
        public PeptideSequence(string sequence, IEnumerable<PeptideModification> modifications)
            : this(sequence, modifications.ToList(), double.NaN)
        {
        }

        PeptideSequence(string sequence, IList<PeptideModification> modifications, double mass)
        {
            Sequence = sequence;
            Modifications = modifications;
            Mass = mass;
        }

        public string Sequence { get; }
        public IList<PeptideModification> Modifications { get; }
        public double Mass { get; }

        public PeptideSequence ReplaceMass(double mass)
        {
            return new PeptideSequence(Sequence, Modifications, mass);
        }
    }

    public class PeptideInformation
    {
        public PeptideInformation(string sequence, IEnumerable<PeptideModification> modifications, double mass)
            : this(' ', ' ', new PeptideSequence(sequence, modifications).ReplaceMass(mass))
        {
        }

        /// <summary>
        /// left and right are the residues before and after the peptide in its protein.
        /// </summary>
        public PeptideInformation(char left, char right, PeptideSequence sequence)
        {
            Left = left;
            Right = right;
            Sequence = sequence;
        }

        public char Left { get; }
        public char Right { get; }
        public PeptideSequence Sequence { get; }
    }

    public class MassCharge
    {
        const double ProtonMass = 1.007276;

        public MassCharge(double mz, int charge)
        {
            MolecularMass = (mz - ProtonMass) * charge;
        }

        /// <summary>
        /// The neutral mass of the ion.
        /// </summary>
        public double MolecularMass { get; }
    }

    public static class AminoAcidMass
    {
        const double WaterMass = 18.010565;

        static readonly Dictionary<char, double> residueMasses = new Dictionary<char, double>
        {
            { 'G', 57.021464 }, { 'A', 71.037114 }, { 'S', 87.032028 }, { 'P', 97.052764 },
            { 'V', 99.068414 }, { 'T', 101.047679 }, { 'C', 103.009185 }, { 'L', 113.084064 },
            { 'I', 113.084064 }, { 'N', 114.042927 }, { 'D', 115.026943 }, { 'Q', 128.058578 },
            { 'K', 128.094963 }, { 'E', 129.042593 }, { 'M', 131.040485 }, { 'H', 137.058912 },
            { 'F', 147.068414 }, { 'R', 156.101111 }, { 'Y', 163.06332 }, { 'W', 186.079313 }
        };

        /// <summary>
        /// The sum of the monoisotopic residue masses plus one water; a letter that is not one of
        /// the twenty standard residues throws ArgumentException.
        /// </summary>
        public static double MonoisotopicProteinMass(string sequence)
        {
            double mass = WaterMass;
            foreach (char residue in sequence)
            {
                double residueMass;
                if (!residueMasses.TryGetValue(residue, out residueMass))
                {
                    throw new ArgumentException("Unknown amino acid '" + residue + "'.", "sequence");
                }
                mass += residueMass;
            }
            return mass;
        }
    }
}
