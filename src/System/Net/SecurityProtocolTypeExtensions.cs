using System.Security.Authentication;

namespace System.Net;

public static class SecurityProtocolTypeExtensions
{
	public const SecurityProtocolType Tls12 = SecurityProtocolType.Tls12;
	/// <summary>
	/// Reuses the SslProtocols value so both enums always carry the same TLS 1.3 number.
	/// </summary>
	public const SecurityProtocolType Tls13 = (SecurityProtocolType)SslProtocolsExtensions.Tls13;
}
