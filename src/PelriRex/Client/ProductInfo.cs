/*
 * Client version sent to the control panel as clientVersion.
 */
namespace PelriRex.Client;

internal static class ProductInfo
{
    public const string Version = "1.0.0";
}
