/*
 * Declares an asynchronous benchmark run with progress and cancellation, and applying a list of
 * setting changes to a game folder.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Sellanix.Logic
{
    public interface IBenchmarkRunner
    {
        Task<BenchmarkResult> RunBenchmarkAsync(BenchmarkRequest request, IProgress<BenchmarkProgress> progress, CancellationToken token);
        void Apply(string gameFolder, IReadOnlyList<SettingChange> changes);
    }
}
