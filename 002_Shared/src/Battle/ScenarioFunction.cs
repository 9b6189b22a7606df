/*
 * Wraps a boolean expression over unit tags, loaded from storage, that scenario triggers use as a
 * condition. The caller reports tags through AddTag, and Recalculate then evaluates the expression
 * against them. The context answers each identifier the expression asks about with true or false,
 * depending on whether that tag was reported. After each evaluation the context is cleared, so
 * callers must report every relevant tag again before the next Recalculate.
 */
using System;
using System.Collections.Generic;

namespace Shared.Battle
{
    public partial class Trusted
    {
        /// <summary>
        /// When the named binary item is missing, the expression and context stay null. IsEmpty is
        /// then true, Tags is empty, AddTag does nothing and Recalculate returns false.
        /// </summary>
        protected class ScenarioFunction
        {
            protected ScenarioFunctionContext _context;
            protected FSL.IExpression _expr;

            public ScenarioFunction(global::StorageFolder from, string name)
            {
                Tags = new List<string>();

                global::StorageBinary function = from.GetItem(name) as global::StorageBinary;
                if (function != null)
                {
                    _expr = FSL.Serialization.BaseFactory.Instance.ExprDeserialize(function.Value);
                    _context = new ScenarioFunctionContext();

                    // The tag list sits in a separate folder whose name is derived from the
                    // function name. These are the tags the owning trigger watches for.
                    global::StorageFolder tags = from.GetFolder(ScenarioTriggerConstants.GetFunctionFolder(name));

                    for (int i = 0; i < tags.Items.Count; i++)
                        Tags.Add(tags.Items.GetItem(i).asString());
                }
            }

            #region Properties

            public bool IsEmpty { get { return (_context == null); } }
            public List<string> Tags { get; private set; }
            #endregion

            public void AddTag(string tag)
            {
                if (_context != null)
                    _context.TagComplete(tag);
            }

            /// <summary>
            /// Evaluation result is cast straight to bool, so the stored expression must produce a
            /// boolean value.
            /// </summary>
            public bool Recalculate()
            {
                bool result = false;
                if (_expr != null)
                {
                    _expr.Setup(_context); //for context
                    result = (bool)_expr.Evaluate().Value;
                    // Clearing after evaluation means tags reported before this call no longer
                    // count. A trigger that wants a tag to stay satisfied has to call AddTag again
                    // each time.
                    _context.Clear(); // for setup for next time
                }

                return result;
            }
        }

        protected class ScenarioFunctionContext : FSL.IContext
        {
            protected List<string> _completedTags = new List<string>();

            public ScenarioFunctionContext() { }

            /// <summary>
            /// Duplicates are ignored, so reporting the same tag twice in one round has no extra
            /// effect.
            /// </summary>
            public void TagComplete(string tag)
            {
                if (!_completedTags.Contains(tag))
                    _completedTags.Add(tag);
            }

            public void Clear()
            {
                _completedTags.Clear();
            }

            /// <summary>
            /// An id that was reported through TagComplete resolves to a function returning
            /// Bool(true), and any other id resolves to one returning Bool(false). The arguments
            /// are ignored in both cases.
            /// </summary>
            public Func<FSL.IValue[], FSL.IValue> EntryPoint(string id)
            {
                return (_completedTags.Contains(id)) ? Success : new Func<FSL.IValue[], FSL.IValue>(Fail);
            }

            private FSL.IValue Success(FSL.IValue[] args) { return FSL.Core.Values.Bool(true); }
            private FSL.IValue Fail(FSL.IValue[] args) { return FSL.Core.Values.Bool(false); }
        }

    }
}
