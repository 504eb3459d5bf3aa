using VisTool;

namespace uVisStudio.VisDatamap
{
    /// <summary>
    /// Two relations are equal when they link the same pair in the same direction and type, or the
    /// reversed pair with the mirrored type.
    /// </summary>
    public class Relation
    {
        /// <summary>
        /// The sink of the relation
        /// </summary>
        private BoxEntity sink;
        public BoxEntity Sink { get { return sink; } }

        /// <summary>
        /// The source of the relation
        /// </summary>
        private BoxEntity source;
        public BoxEntity Source { get { return source; } }

        /// <summary>
        /// The type of the relation
        /// </summary>
        private CardinalityType relationType;
        public CardinalityType RelationType { get { return relationType; } }

        /// <summary>
        /// Constructor which initializes all members
        /// </summary>
        /// <param name="sink">The sink of the relation</param>
        /// <param name="source">The source of the relation</param>
        /// <param name="relationType">The type of the relation</param>
        public Relation(BoxEntity sink, BoxEntity source, CardinalityType relationType)
        {
            this.sink = sink;
            this.source = source;
            this.relationType = relationType;
        }

        /// <summary>
        /// Override of the Equals method, because the Contains method from a List does not work with only "=="
        /// </summary>
        /// <param name="obj">The object to compare with</param>
        /// <returns>true when both objects are the same</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            Relation relation = obj as Relation;
            if (relation == null)
            {
                return false;
            }

            // Same direction needs an identical type, so manyone from A to B equals only manyone
            // from A to B.
            if ( (this.source == relation.source) && (this.sink == relation.sink) && (this.relationType == relation.relationType) )
                return true;

            // Reversed direction: oneone and manymany read the same both ways, and manyone
            // reversed is onemany; onemany against oneone stays unequal.
            if ( (this.source == relation.sink) && (this.sink == relation.source) )
            {
                if (this.relationType == relation.relationType && 
                    ( this.relationType == CardinalityType.oneone || this.relationType == CardinalityType.manymany ) )
                    return true;

                if (this.relationType != relation.relationType)
                {
                    if (this.relationType == CardinalityType.manyone && relation.relationType == CardinalityType.onemany)
                        return true;
                    if (this.relationType == CardinalityType.onemany && relation.relationType == CardinalityType.manyone)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Override of the GetHashCode method, because the Equals method has been changed
        /// </summary>
        /// <returns>Returns the xor of the source, sink and RelationType (manyone counted as onemany)</returns>
        public override int GetHashCode()
        {
            // XOR does not depend on order and manyone hashes as its mirror onemany, so a relation
            // and its reversed twin hash alike, as Equals needs. Throws if source or sink is null.
            return this.source.GetHashCode() ^ this.sink.GetHashCode() ^ (this.relationType == CardinalityType.manyone ? CardinalityType.onemany : this.relationType).GetHashCode();         
        }
    }
}
