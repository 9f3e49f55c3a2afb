// In-process tests that build engine objects share the stand-in engine's one world, so they run one at a time.
using Xunit;

namespace ThreatDetectionComputer.Tests
{
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection { }
}
