using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Veltaro.Host;

/// <summary>A feedback message carries one of four kinds: Bug (problem), Idea (idea),
/// Complaint (complaint), or Other (other).</summary>
public enum FeedbackKind { Bug, Idea, Complaint, Other }
