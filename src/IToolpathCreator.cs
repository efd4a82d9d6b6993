namespace MeldeRix {
    /// <summary>
    /// Represents a master of all ranged request functions.
    /// It abstracts from the rendering style required to display the toolpath or the geometry.
    /// The functions support all rendering types.
    /// Acquire a creator object from the IToolpathCreatorProvider interface object, by calling one of the GetTPCreator methods.
    /// </summary>
    public interface IToolpathCreator : IToolpathLineCreator, IToolpathPointCreator, IToolpathVectorCreator, IToolpathWireVectorCreator, IQuickVerifyCreator {
        /// <summary>
        /// Returns true if the toolpath line vector creator completely rendered the desired move range.
        /// </summary>
        bool HasFinished (int operationIdx, int moveIdx);
    }


}
