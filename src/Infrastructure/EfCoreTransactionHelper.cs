/*
 * Wraps a delegate in the context's execution strategy so the whole delegate is retried as one
 * block, optionally inside a transaction. The generic method does the work and returns the
 * delegate's result. The result-less overload adapts its delegate to the generic form and returns
 * null, so both share one retry and commit path.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace IxreNor.Infrastructure
{
    public static class EfCoreTransactionHelper
    {
        /// <summary>
        /// ??? ??? ??????? ?? ?? ???? DbContext ??? ?????????? ??? ExecutionStrategy,
        /// ?? ?????? ?? ?? ?????? ??? UserInitiatedTransaction??? with SqlServerRetryingExecutionStrategy?
        /// </summary>
        public static async Task<TResult> ExecuteWithStrategyAsync<TResult>(
            DbContext db,
            Func<DbContext, Task<TResult>> work,
            bool useTransaction = false)
        {
            if (db is null) throw new ArgumentNullException(nameof(db));
            if (work is null) throw new ArgumentNullException(nameof(work));

            // The strategy may rerun the whole lambda, so the work must be safe to repeat; a
            // transaction begun inside it is recreated on each attempt.
            var strategy = db.Database.CreateExecutionStrategy();
            return await strategy.ExecuteAsync(async () =>
            {
                if (!useTransaction)
                {
                    // ????? ??? ??? ??? ??????/??????? ??? ???? ?? ???????.
                    return await work(db);
                }

                await using var tx = await db.Database.BeginTransactionAsync();
                var result = await work(db);
                // If the work throws, this commit is skipped and disposing the transaction ends it
                // uncommitted.
                await tx.CommitAsync();
                return result;
            });
        }

        /// <summary>
        /// ???? Task ?????? ??????
        /// </summary>
        public static async Task ExecuteWithStrategyAsync(
            DbContext db,
            Func<DbContext, Task> work,
            bool useTransaction = false)
        {
            await ExecuteWithStrategyAsync<object?>(
                db,
                async (ctx) =>
                {
                    await work(ctx);
                    return null;
                },
                useTransaction);
        }
    }
}
