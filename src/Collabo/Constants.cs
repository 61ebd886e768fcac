/*
 * Holds fixed client settings: the app folder name, the licensing company and the default
 * connection endpoint.
 */
using ObtaVio.Licensing;

namespace Collabo
{
	class Constants
	{
		public static readonly string ClientName = "lorvoVel";
		public static readonly string LicenseCompany = CompanyNames.ObtaVio;
		public static readonly int DefaultPort = 22029;
		public static readonly string DefaultIP = "203.0.113.10";
	}
}
