// Stand-in for the ReplayKit plug-in's delegate interface (ReplayKit4U.Delegate): nothing is ever called on it.
public interface IReplayKit4UDelegate
{
}
