/*
 * Maps a short hero ID to its icon sprite.
 */
using UnityEngine;

namespace Client.UI
{
    public interface IHeroIconProvider
    {
        Sprite IconForHero(short heroID);
    }

}
