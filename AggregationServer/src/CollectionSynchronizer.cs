/*
 * Reconciles a destination collection with a source collection by calling back rather than editing
 * either one. Items found only in the destination are passed to RemoveAction, and after that items
 * found only in the source are passed to AddAction, both matched with EqualityComparer. Both
 * actions must be set before Synchronize runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace AggregationServer
{
    internal class CollectionSynchronizer<T>
    {
        public Action<T> RemoveAction { get; set; }
        public Action<T> AddAction { get; set; }
        /// <summary>
        /// Defaults to the type's standard equality; assigning a custom comparer changes which
        /// items count as present in both collections.
        /// </summary>
        public IEqualityComparer<T> EqualityComparer { get; set; } = EqualityComparer<T>.Default;

        public void Synchronize(ICollection<T> sourceCollection, ICollection<T> destinationCollection)
        {            
            RemoveItems(sourceCollection, destinationCollection);

            AddItems(sourceCollection, destinationCollection);
        }

        private void RemoveItems(ICollection<T> sourceCollection, ICollection<T> destinationCollection)
        {
            // Except yields each distinct item once, so an item repeated in the destination
            // triggers a single RemoveAction.
            var itemsToRemove = destinationCollection.Except(sourceCollection, this.EqualityComparer);
            foreach (var item in itemsToRemove)
            {
                RemoveAction(item);
            }
        }

        private void AddItems(ICollection<T> sourceCollection, ICollection<T> destinationCollection)
        {
            var itemsToAdd = sourceCollection.Except(destinationCollection, this.EqualityComparer);
            foreach (var item in itemsToAdd)
            {
                AddAction(item);
            }
        }
    }
}
