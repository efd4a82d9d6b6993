using System;

namespace MeldeRix.Exceptions
{
    /// <summary>
    /// <seealso cref="NodeNotFoundException"/> is to be thrown if a node in the machine definition cannot be found.
    /// </summary>
    public class NodeNotFoundException : SimStreamException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NodeNotFoundException"/> class.
        /// </summary>
        /// <param name="nodeName">The name of the node that couldn't be found.</param>
        /// <param name="inner">The inner exception.</param>
        public NodeNotFoundException(string nodeName, Exception inner)
            : base(inner)
        {
            // The inner exception keeps the original lookup failure.
            this.NodeName = nodeName;
        }

        /// <summary>
        /// Gets the name of the node that couldn't be found.
        /// </summary>
        public string NodeName { get; private set; }
    }
}
