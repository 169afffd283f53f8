/*
 * Categories used to classify failures, from user-facing through unknown.
 */
namespace Cylania.Translator.Application.Common;

public enum ErrorKind
{
    UserFacing,
    Retryable,
    Technical,
    Capability,
    Network,
    Unknown
}
