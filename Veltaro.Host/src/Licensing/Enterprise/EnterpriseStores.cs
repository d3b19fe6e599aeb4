/*
 * Gives the enterprise secrets folder path, rebuilt on each access beneath local application data;
 * nothing here creates the folder.
 */
using System.Security.Cryptography;
namespace Veltaro.Host.Licensing.Enterprise;

/// <summary>Kept under their own secrets root.</summary>
public static class EnterpriseStores
{
    public static string SecretsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Veltaro Enterprise", "secrets");

}
