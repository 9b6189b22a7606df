/*
 * Groups the battle code's shared enums and constant holders as members nested in the partial
 * Common class. They carry no logic. Constants give fixed asset paths and a default power, and the
 * enums name strategy kinds, trigger checks, unit sides, skin data kinds, variable operations and
 * visual types.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected enum StatusState : byte
        {
            All,
            Positive,
            Negative
        }

        public enum StrategyType : byte
        {
            Undefined,
            NOP,
            BrownianMotion,
            ReturnToOrigin,
            FindNearestTarget,
            Tower,
            Creep,
            Chase,
            StandAndShoot,
            TemplateStrategy,
            AiStrategyNormal,
            TemplateStrategyPveCompany
        }

        public static class SummonersPowerConstants
        {
            public const string SUMMONERS_POWER_BLOB_PATH = "Assets/LogicResources/Runtime/Data/SummonersPower.bytes";
            public const short DefaultPower = 1;
        }

        protected enum TriggerCheckAntagonism : byte
        {
            Ignore,
            Enemy,
            Ally,
            Neutral
        }

        protected enum TriggerCheckFlag : byte
        {
            Ignore,
            True,
            False
        }

        protected enum TriggerSummonOwnershipFlag : byte
        {
            Ignore,
            FirstIsOwner,
            SecondIsOwner
        }

        public enum UIEffectType : byte
        {
            /// <summary>
            /// Unknown is 0xff rather than 0, so a default or zeroed UIEffectType reads as
            /// StatusEffect, not Unknown.
            /// </summary>
            Unknown = 0xff,
            StatusEffect = 0,
            FullScreen = 1,
            UnitResource = 2
        }

        public static class UnitDescriptionConstants
        {
            public const string HERO_DESCRIPTION_BLOB_PATH = "Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/HeroDescriptions.bytes";
        }

        public enum UnitSide
        {
            /// <summary>
            /// Numbering starts at 1, so default(UnitSide), which is 0, matches no named member.
            /// All's value 3 equals Ally and Enemy combined bitwise, though the enum is not marked
            /// Flags.
            /// </summary>
            Ally = 1,
            Enemy = 2,
            All = 3,
            Self = 4
        }

        public enum UnitSkinDataKind
        {
            Model,
            LobbyModel,
            Icon64x64,
            Icon116x116,
            Icon220x220,
            IconLobbyLarge,
            IconFullPortrait
        }

        public enum VariableModifyOperation : byte
        {
            Set,
            Add,
            Mult
        }

        public enum VisualType : byte
        {
            /// <summary>
            /// As with UIEffectType, a default or zeroed VisualType is Fx, not Unknown.
            /// </summary>
            Unknown = 0xff,
            Fx = 0,
            UI = 1
        }
    }
}
