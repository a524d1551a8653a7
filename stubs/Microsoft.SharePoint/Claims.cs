// Stand-in for SharePoint Server's object model (namespace Microsoft.SharePoint.Administration.Claims), which can't run here.
// An encoded claim is i:0 or c:0, a claim-type character, '.', an issuer character and '|', then its value: i:0#.w|contoso\alice
using System;
using System.Text.RegularExpressions;

namespace Microsoft.SharePoint.Administration.Claims
{
    public enum SPIdentifierTypes
    {
        WindowsSamAccountName,
        WindowsSecurityGroupSid
    }

    public class SPClaim
    {
        internal SPClaim(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public class SPClaimProviderManager
    {
        private static readonly Regex EncodedClaim = new Regex(@"^[ic]:0.\..\|");

        public static SPClaimProviderManager Local { get; } = new SPClaimProviderManager();

        internal static bool IsEncodedClaim(string value) => value != null && EncodedClaim.IsMatch(value);

        public SPClaim DecodeClaim(string encodedClaim)
        {
            if (!IsEncodedClaim(encodedClaim))
                throw new ArgumentException("The value " + encodedClaim + " is not an encoded claim.");
            return new SPClaim(encodedClaim.Substring(encodedClaim.LastIndexOf('|') + 1));
        }

        public string ConvertClaimToIdentifier(string encodedValue) => DecodeClaim(encodedValue).Value;

        /// <summary>
        /// The identifier type is ignored here; in SharePoint it sets the claim type.
        /// </summary>
        public SPClaim ConvertIdentifierToClaim(string identifier, SPIdentifierTypes identifierType) => new SPClaim(identifier);
    }
}
