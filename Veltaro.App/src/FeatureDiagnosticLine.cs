/*
 * Pairs a label string with a value string in an immutable record struct that compares by value.
 */
namespace Veltaro.App;

public readonly record struct FeatureDiagnosticLine(string Label, string Value);
