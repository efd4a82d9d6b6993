using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;

using MeldeRix.Util;

namespace MeldeRix.Streaming.Model
{
	// This class is a collection of polylines, where all polylines have the same color.
	[DataContract(Namespace = "UBVS")]
	[Serializable]
	public class WireframeGeometry : IDisposable
    {
		[DataMember]
		private readonly List<Serializable<Polyline3df>> polylines;

		private bool disposed = false;

		/// <summary>
		/// Contains the bounding box of the polylines collection.
		/// </summary>
		private Optional<BoundingBoxf> cachedBoundingBox = (BoundingBoxf)null;

		public event EventHandler CollectionChanged;

		/// <summary>
		/// Default constructor, creates an empty polylines collection.
		/// </summary>
		public WireframeGeometry()
		{
            // Default width; the other constructor sets the same.
            Width = 1;
			polylines = new List<Serializable<Polyline3df>>();
		}

		/// <summary>
		/// Constructor that creates an empty polylines collection and 
		/// immediately adds the given polyline
		/// </summary>
		/// <param name="polyLine">The polyline to be added(by reference)</param>
		public WireframeGeometry(Polyline3df polyLine)
		{
            Width = 1;
			polylines = new List<Serializable<Polyline3df>>();
			Add(polyLine);
		}

        ~WireframeGeometry()
        {
            Dispose(false);
        }

        /// <summary>
        /// Implementation of the disposable lifecycle
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Dispose managed resources (this is called from within Dispose)
                polylines.DisposeAll();
            }

            disposed = true;
        }

        /// <summary>
        /// Implementation of IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // Have the GC disregard this object, as we are already disposed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The color to use while rendering the polylines
        /// </summary>
        [DataMember]
		public Color Color { get; set; }

        /// <summary>
        /// The width to use when simulating this wireframe.
        /// </summary>
        [DataMember]
        public Int32 Width { get; set; }

        /// <summary>
        /// Adds the given polyline to the wireframe collection.
        /// </summary>
        /// <param name="polyLine">The polyline to be added (by reference)</param>
        public void Add(Polyline3df polyLine)
		{
			// The polyline is stored by reference; later changes to its points do not reset the
			// cached box, only Add and AddRange do.
			polylines.Add( polyLine );
			// Invalidate the cached bounding box
			cachedBoundingBox = (BoundingBoxf)null;
			CollectionChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// The cache is reset and CollectionChanged raised once per call, even when the sequence is
		/// empty.
		/// </summary>
		public void AddRange(IEnumerable<Polyline3df> polylines)
		{
			foreach( Polyline3df polyline in polylines )
			{
				// The parameter hides the field, hence the explicit this.
				this.polylines.Add( polyline );
			}
			// Invalidate the cached bounding box
			cachedBoundingBox = (BoundingBoxf)null;
			CollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void AddRange(IEnumerable<Serializable<Polyline3df>> polylines)
        {
            AddRange(polylines.Select(x => x.Value));
        }

        /// <summary>
        /// Gets the bounding box of all polylines
        /// </summary>
        public BoundingBoxf GetBoundingBox()
		{
			if( cachedBoundingBox.HasValue )
			{
				return cachedBoundingBox.Value;
			}

			// With no polylines the result stays null.
			BoundingBoxf bounds = null;

			foreach( Polyline3df polyline in polylines )
			{
				var polyLineBounds = polyline.BoundingBox;

				var upperRight = polyLineBounds.UpperRight;
				var lowerLeft = polyLineBounds.LowerLeft;

				// A new box is built from the first polyline's corners so the Union calls below
				// grow it and not the polyline's own box.
				if( bounds == null )
				{
					bounds = new BoundingBoxf( lowerLeft, upperRight );
				}
				else
				{
					// Both corners are merged to cover the full extent, e.g. (0,0,0)-(1,1,1) and
					// (2,-1,0)-(3,0,1) give (0,-1,0)-(3,1,1).
					bounds.Union( upperRight );
					bounds.Union( lowerLeft );
				}
			}

			cachedBoundingBox = bounds;

			return bounds;
		}

		/// <summary>
		/// Collection of polylines with same color 
		/// </summary>
		public IEnumerable<Serializable<Polyline3df>> PolyLines
			=>  polylines;
	}
}
