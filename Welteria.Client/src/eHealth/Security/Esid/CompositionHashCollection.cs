/*
 * Composition hashes keyed by Rcid: Esid adds entries internally, while callers look entries up by
 * Rcid, enumerate them, or take a shallow copy.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Security.Cryptography;

namespace eHealth.Security.Esid
{
    public class CompositionHashCollection : IEnumerable<CompositionHash>, ICloneable
    {
        /// <summary>
        /// Holds one entry per Rcid; adding an Rcid that is already present throws
        /// ArgumentException, so two compositions sharing an rc_id abort hashing or decoding.
        /// </summary>
        Dictionary<Rcid, CompositionHash> _InternalList = new Dictionary<Rcid, CompositionHash>();

        internal void Add(CompositionHash composition)
        {
            _InternalList.Add(composition.RcidValue, composition);
        }

        /// <summary>
        /// Throws KeyNotFoundException when no entry has this Rcid.
        /// </summary>
        public CompositionHash this[Rcid rcid]
        {
            get
            {
                return _InternalList[rcid];
            }
        }

        public int Count
        {
            get { return _InternalList.Count; }
        }

        #region IEnumerable<CompositionHash> Members

        /// <summary>
        /// Yields the dictionary's values, whose order is not guaranteed to match insertion order.
        /// </summary>
        public IEnumerator<CompositionHash> GetEnumerator()
        {
            return _InternalList.Values.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _InternalList.Values.GetEnumerator();
        }

        #endregion

        #region ICloneable Members

        public object Clone()
        {
            return CloneImplicit();
        }

        #endregion

        /// <summary>
        /// Copies the entries into a new dictionary; since CompositionHash is a struct holding a
        /// byte array, both collections share the same Hash arrays.
        /// </summary>
        protected virtual CompositionHashCollection CloneImplicit()
        {
            CompositionHashCollection clonedCollection = new CompositionHashCollection();
            foreach (var i in _InternalList.Values)
            {
                clonedCollection._InternalList.Add(i.RcidValue, i);
            }
            return clonedCollection;
        }
    }
}
