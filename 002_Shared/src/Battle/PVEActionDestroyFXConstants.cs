/*
 * Key for the id of the effect that a destroy-FX action removes.
 */
namespace Shared.Battle
{
    public static class PVEActionDestroyFXConstants
    {
        public const string CREATE_FX_ID = "ID";
    }
}
