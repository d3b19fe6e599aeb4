/*
 * Kind, status and outcome values for Kimi WS approval and question interactions.
 */
namespace Veltaro.Sessions;

public enum KimiWSInteractionKind { Approval, Question }
public enum KimiWSInteractionStatus { Pending, Ended }
public enum KimiWSInteractionOutcome { Approved, Rejected, Cancelled, Answered, Dismissed }
