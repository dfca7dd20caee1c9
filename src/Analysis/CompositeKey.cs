using System.Collections.Generic;

namespace Analysis
{
    /// <summary>
    /// The key EntityGrouper.SplitGroups groups sheets by: the space rank and the layout name. Two
    /// keys are equal when both parts are equal, so each space forms one group.
    /// </summary>
    internal sealed class CompositeKey<TOrder, TSpace>
    {
        public CompositeKey(TOrder order, TSpace space)
        {
            Order = order;
            Space = space;
        }

        public TOrder Order { get; }

        public TSpace Space { get; }

        public override bool Equals(object obj)
        {
            return obj is CompositeKey<TOrder, TSpace> other
                && EqualityComparer<TOrder>.Default.Equals(Order, other.Order)
                && EqualityComparer<TSpace>.Default.Equals(Space, other.Space);
        }

        public override int GetHashCode()
        {
            return EqualityComparer<TOrder>.Default.GetHashCode(Order) * 397 ^ EqualityComparer<TSpace>.Default.GetHashCode(Space);
        }
    }
}
