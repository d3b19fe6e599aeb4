/*
 * Maps Kimi server envelope codes to names; Unknown uses -1.
 */
using System.Text.Json;

namespace Veltaro.Sessions;

public enum KimiServerEnvelopeCode
{
    Success = 0,
    InvalidRequest = 40001,
    SessionNotFound = 40401,
    InteractionNotFound = 40404,
    AlreadyResolved = 40902,
    Unknown = -1,
}
