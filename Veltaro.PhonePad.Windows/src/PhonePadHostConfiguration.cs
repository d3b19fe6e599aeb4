using System.Net;

namespace Veltaro.PhonePad.Windows;

public sealed class PhonePadHostConfiguration
{
    /// <summary>
    /// Has no default. A caller must supply it.
    /// </summary>
    public IPadTrustStorage TrustStorage { get; init; } = null!;
    /// <summary>
    /// A factory, so the identity is built only when it is asked for.
    /// </summary>
    public Func<PadIdentity> Identity { get; init; } =
        () => new PadIdentity(new DpapiPadIdentityStore(fileName: "identity.bin"));
    /// <summary>
    /// Every request is denied unless an authorizer is supplied.
    /// </summary>
    public IPadAuthorizer Authorizer { get; init; } = new DenyingPadAuthorizer();
    public IDnsSdRegistrar Registrar { get; init; } = new WindowsDnsSdRegistrar();
    /// <summary>
    /// The default opens a COM Network List Manager instance when it is first read, so a caller
    /// that replaces it never opens one.
    /// </summary>
    public INetworkCategorySource NetworkCategories { get => field ??= new NlmNetworkCategorySource(); init; }
    public IInterfaceAddressSource InterfaceAddresses { get; init; } = new SystemInterfaceAddressSource();
    public IPhonePadPolicyReader Policy { get; init; } = new RegistryPhonePadPolicyReader();
    public PhonePadDefaults Defaults { get; init; } = new();

    public string ServiceName { get; init; } = Environment.MachineName;
    public string Domain { get; init; } = "local.";
    public int? FixedPort { get; init; }
    /// <summary>
    /// Has no default. Not derived from the policy here.
    /// </summary>
    public IPAddress[] BindAddresses { get; init; } = null!;
    public bool AllowLoopback { get; init; }
    public bool MonitorNetwork { get; init; } = true;
}
