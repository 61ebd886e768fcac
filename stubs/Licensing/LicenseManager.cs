// Stand-in for the maker's licence library, which can't be had. It finds no licence: every check
// fails through VerificationFailed, no attribute is present and the licence list is empty.
using System;
using System.Collections.Generic;

namespace ObtaVio.Licensing
{
    public static class CompanyNames
    {
        public const string ObtaVio = "ObtaVio";
    }

    public enum Attributes
    {
        CollaboBase
    }

    public class License
    {
        public int CollaboLimit { get; }
    }

    public class LicenseManager
    {
        private readonly string m_company;

        public LicenseManager(string company)
        {
            m_company = company;
        }

        public event EventHandler<string> VerificationFailed;

        public IReadOnlyList<License> Licenses { get; } = new List<License>();

        public void VerifyProducts()
        {
            VerificationFailed?.Invoke(this, $"No licence of {m_company} found on this computer.");
        }

        public bool HasAttribute(Attributes attribute)
        {
            return false;
        }

        public void RequireAttribute(Attributes attribute)
        {
            VerificationFailed?.Invoke(this, $"No licence holds the attribute {attribute}.");
        }
    }
}
