/*
 * Exception that carries the speech language code it was thrown for.
 */
namespace Cylania.Translator.Application.Contracts.Platform;

public sealed class SpeechLanguageNotFoundException(string languageCode, string message)
    : Exception(message)
{
    public string LanguageCode { get; } = languageCode;
}
