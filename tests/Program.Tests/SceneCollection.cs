using Xunit;

// The engine stand-in keeps one world (time, live objects): scene tests run one at a time.
[CollectionDefinition("scene", DisableParallelization = true)]
public class SceneCollection
{
}
