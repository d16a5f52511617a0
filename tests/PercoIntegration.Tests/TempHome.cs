using System;
using System.IO;
using Xunit;

// Each test points HOME at a folder of its own, and the variables are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PercoIntegration.Tests
{
    /// <summary>
    /// Points the given environment variables at a new temporary folder until disposed.
    /// </summary>
    public sealed class TempHome : IDisposable
    {
        private readonly string[] _variables;
        private readonly string[] _saved;

        public string Path { get; } = Directory.CreateTempSubdirectory("perco-tests-").FullName;

        public TempHome(params string[] variables)
        {
            _variables = variables;
            _saved = Array.ConvertAll(variables, Environment.GetEnvironmentVariable);
            foreach (var variable in variables)
                Environment.SetEnvironmentVariable(variable, Path);
        }

        public void Dispose()
        {
            for (var i = 0; i < _variables.Length; i++)
                Environment.SetEnvironmentVariable(_variables[i], _saved[i]);
            Directory.Delete(Path, true);
        }
    }
}
