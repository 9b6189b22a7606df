/*
 * Pooled wrapper around one StringBuilder; Collect sets its length to zero so each reuse starts
 * with empty text.
 */
using System.Text;

namespace Shared.Pool
{
    public class StringBuilderHolder : Collectable
    {
        private StringBuilder mText = new StringBuilder();

        public StringBuilder Builder {
            get { return mText; }
        }
        protected override void Collect()
        {
            mText.Length = 0;
        }
        protected override void Restore(){}
    }
}
