using UnityEngine;


namespace Client.UI
{
    /// <summary>
    /// Pairs a rune set ID with its copies before and after editing so the changes can be compared.
    /// </summary>
    public class DirtyRuneSetInfo
    {
        public short runeSetID;
        public RuneSetData initialRuneSet;
        public RuneSetData modifiedRuneSet;
    }
}
