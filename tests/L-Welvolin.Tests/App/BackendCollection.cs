using Xunit;

namespace LWelvolin.Tests.App;

/// <summary>Tests that attach a backend to the process-wide WpfBackend run alone, after the parallel ones.</summary>
[CollectionDefinition("backend", DisableParallelization = true)]
public class BackendCollection;
