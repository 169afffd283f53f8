/*
 * Results signal success purely by Error being null, so Ok with a null value still counts as
 * success, and a failed Result<T> leaves Value at its default.
 */
namespace Cylania.Translator.Application.Common;

public record OperationError(ErrorKind Kind, string Code, string UserMessage, string? TechnicalDetail = null);

public record Result<T>
{
    public T? Value { get; init; }
    public OperationError? Error { get; init; }
    public bool IsSuccess => Error is null;
    public static Result<T> Ok(T value) => new() { Value = value };
    public static Result<T> Fail(OperationError error) => new() { Error = error };
}

public record Result
{
    public OperationError? Error { get; init; }
    public bool IsSuccess => Error is null;
    public static Result Ok() => new();
    public static Result Fail(OperationError e) => new() { Error = e };
}
