/// <summary>
/// A core-loop state that lets an InBattleInvitationTask show its party invitation over it.
/// </summary>
public interface IInBattleInvitationTaskHandler
{
    bool CanShow();
}
