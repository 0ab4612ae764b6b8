using Xunit;

namespace OriginsDeckTracker.Tests.Core;

/// <summary>
/// Environment variables are process-wide: every test class that sets one joins this collection,
/// which runs on its own, never beside another test.
/// </summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection
{
}
