using System;
using System.Collections.Generic;
using System.Threading;

namespace TorneTec.Hbc.Data
{
    /// <summary>
    /// The write transactions of an <see cref="Access"/>: every change made while one is open can be undone once it ended.
    /// </summary>
    public class TransactionAspect
    {
        /// <summary>
        /// A timeout that never ends.
        /// </summary>
        public static readonly TimeSpan InfiniteTimeSpan = Timeout.InfiniteTimeSpan;

        private readonly Access access;

        private Transaction openTransaction;

        internal TransactionAspect(Access access)
        {
            this.access = access;
        }

        /// <summary>
        /// Occurs when a write transaction ended.
        /// </summary>
        public event Action<Access, TransactionEndEventArgs> Changed;

        /// <summary>
        /// Starts a write transaction; the changes from now on are recorded in it. The in-memory access has a single
        /// writer, so the flags change nothing.
        /// </summary>
        public IAccessTransaction StartWriteTransaction(bool exclusive, bool nested = false)
        {
            this.openTransaction = new Transaction();
            return this.openTransaction;
        }

        /// <summary>
        /// Ends a write transaction and raises <see cref="Changed"/> with what undoes it; does nothing for null.
        /// </summary>
        public void EndWriteTransaction(IAccessTransaction transaction)
        {
            if (transaction == null)
            {
                return;
            }

            if (transaction == this.openTransaction)
            {
                this.openTransaction = null;
            }

            if (this.Changed != null)
            {
                this.Changed(this.access, new TransactionEndEventArgs((Transaction)transaction));
            }
        }

        /// <summary>
        /// Reverts every change of an ended write transaction, last change first.
        /// </summary>
        /// <returns>True, if the changes were reverted.</returns>
        public bool TryUndo(IUndoRedo undoRedo, TimeSpan timeout)
        {
            Transaction transaction = undoRedo as Transaction;
            if (transaction == null)
            {
                return false;
            }

            for (int i = transaction.UndoActions.Count - 1; i >= 0; i--)
            {
                transaction.UndoActions[i]();
            }

            transaction.UndoActions.Clear();
            return true;
        }

        /// <summary>
        /// Records what undoes a change, when a write transaction is open.
        /// </summary>
        internal void Record(Action undo)
        {
            if (this.openTransaction != null)
            {
                this.openTransaction.UndoActions.Add(undo);
            }
        }

        /// <summary>
        /// The data of the <see cref="Changed"/> event.
        /// </summary>
        public class TransactionEndEventArgs : EventArgs
        {
            internal TransactionEndEventArgs(IUndoRedo undoRedo)
            {
                this.UndoRedo = undoRedo;
            }

            /// <summary>
            /// Gets what undoes the ended transaction.
            /// </summary>
            public IUndoRedo UndoRedo { get; private set; }
        }

        private sealed class Transaction : IAccessTransaction, IUndoRedo
        {
            internal readonly List<Action> UndoActions = new List<Action>();
        }
    }
}
