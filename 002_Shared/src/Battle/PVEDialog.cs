/*
 * A scenario dialog: an ID and an array of lines, each with a speaker, a controlled-unit flag,
 * text, an image path and the side the image sits on.
 */
namespace Shared.Battle
{
    public struct PVEDialog
    {
        public string ID;
        public PVEDialogItem[] Items;
    }
    
    public struct PVEDialogItem
    {
        public bool ControlledUnit;
        public string CharacterName;
        public string Text;
        public string ImagePath;
        public PVEImageAlign ImageAlign;
    }
    
    public enum PVEImageAlign
    {
        Left,
        Right
    }
}
