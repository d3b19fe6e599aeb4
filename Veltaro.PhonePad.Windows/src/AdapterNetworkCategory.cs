/*
 * Pairs a network adapter ID with its Windows network category and connection state.
 */
namespace Veltaro.PhonePad.Windows;

public sealed record AdapterNetworkCategory(Guid AdapterId, WindowsNetworkCategory Category, bool Connected);
