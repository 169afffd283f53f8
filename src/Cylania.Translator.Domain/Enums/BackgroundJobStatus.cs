namespace Cylania.Translator.Domain.Enums;

/// <summary>Lifecycle state for UI-supervised background work.</summary>
public enum BackgroundJobStatus
{
    /// <summary>Queued or awaiting work before execution starts.</summary>
    Queued = 0,

    /// <summary>Work is actively executing.</summary>
    Running = 1,

    /// <summary>Finished successfully without fatal failure.</summary>
    Completed = 2,

    /// <summary>Finished after a fatal error.</summary>
    Failed = 3,

    /// <summary>Stopped by explicit cancellation before completion.</summary>
    Cancelled = 4
}
