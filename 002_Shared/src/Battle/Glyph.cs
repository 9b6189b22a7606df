
/*
 * An immutable glyph record of entity id, glyph type and position; IsHealing is true only for the
 * Regen type.
 */
namespace Shared.Battle
{
  public abstract partial class Common
  {
    protected partial class Ai
    {
      protected class Glyph
      {
        public readonly ID<IEntity> id;
        public readonly GlyphType type;
        public readonly Vector2D position;

        public Glyph(ID<IEntity> id, GlyphType type, Vector2D position)
        {
          this.id = id;
          this.type = type;
          this.position = position;
        }

        public bool IsHealing()
        {
          return type == GlyphType.Regen;
        }
      }
    }
  }
}
