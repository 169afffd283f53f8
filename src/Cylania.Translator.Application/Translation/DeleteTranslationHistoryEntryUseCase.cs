/*
 * Deletes one history entry by id and reports the outcome as a Result. Failures are logged and
 * never rethrown.
 */
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.Persistence;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.Translation;

public sealed class DeleteTranslationHistoryEntryUseCase
{
	private readonly IHistoryRepository _repository;
	private readonly ILogger<DeleteTranslationHistoryEntryUseCase> _logger;

	public DeleteTranslationHistoryEntryUseCase(
		IHistoryRepository repository,
		ILogger<DeleteTranslationHistoryEntryUseCase> logger)
	{
		_repository = repository;
		_logger = logger;
	}

	public async Task<Result> ExecuteAsync(Guid id, CancellationToken ct = default)
	{
		try
		{
			await _repository.DeleteAsync(id, ct).ConfigureAwait(false);
			return Result.Ok();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to delete history entry {Id}.", id);
			// Any exception, cancellation included, becomes a Technical failure with an empty user
			// message. The exception text goes only into TechnicalDetail.
			return Result.Fail(new OperationError(ErrorKind.Technical, "HISTORY_DELETE_FAILED", string.Empty, TechnicalDetail: ex.Message));
		}
	}
}
