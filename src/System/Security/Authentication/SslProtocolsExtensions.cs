namespace System.Security.Authentication;

public static class SslProtocolsExtensions
{
	public const SslProtocols Tls12 = SslProtocols.Tls12;
	/// <summary>
	/// The targeted framework's enum has no TLS 1.3 member, so a raw value is cast.
	/// </summary>
	public const SslProtocols Tls13 = (SslProtocols)12288;
}
