using System;
using System.Text;

namespace NmsLiveTrainer.TravelCandidate
{
    /// <summary>
    /// A portal address: 12 hexadecimal digits, planet digit first. Spaces and dashes between the
    /// digits are ignored and lowercase digits are read as uppercase, so a pasted "2205 d058 ac1d"
    /// reads as 2205D058AC1D.
    /// </summary>
    public sealed class TravelAddress
    {
        private TravelAddress(string hex)
        {
            Hex = hex;
        }

        public string Hex { get; }

        public int RequestedPlanetIndex { get { return Convert.ToInt32(Hex.Substring(0, 1), 16); } }

        public static bool TryParse(string text, out TravelAddress address, out string reason)
        {
            address = null;
            StringBuilder digits = new StringBuilder();
            foreach (char c in text ?? String.Empty)
            {
                if (c == ' ' || c == '-') continue;
                char upper = Char.ToUpperInvariant(c);
                if (!(upper >= '0' && upper <= '9' || upper >= 'A' && upper <= 'F'))
                {
                    reason = "A portal address uses only 0–9 and A–F; \"" + c + "\" is not one of them.";
                    return false;
                }
                digits.Append(upper);
            }
            if (digits.Length != 12)
            {
                reason = digits.Length == 0
                    ? "Enter a portal address."
                    : "A portal address has 12 hexadecimal characters; this one has " + digits.Length + ".";
                return false;
            }
            address = new TravelAddress(digits.ToString());
            reason = null;
            return true;
        }
    }
}
