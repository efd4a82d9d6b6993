// Stand-in for the maker's collision checker (part of the material-removal engine): plain stand-in written from the project's calls.
// It keeps the objects (as their boxes), their positions, enable flags and the pairs to check;
// CheckCollision compares the paired objects' boxes at their current positions, nothing finer.
using System;
using System.Collections.Generic;

namespace MeldeRix.Verify
{
    /// <summary>Two checker objects that collide.</summary>
    public class CollisionInformation
    {
        public CollisionInformation(int firstId, int secondId)
        {
            FirstId = firstId;
            SecondId = secondId;
        }

        public int FirstId { get; }
        public int SecondId { get; }
    }

    /// <summary>Two checker objects closer than the pair's threshold.</summary>
    public class CollisionProximityInformation
    {
        public CollisionProximityInformation(int firstId, int secondId, double threshold)
        {
            FirstId = firstId;
            SecondId = secondId;
            Threshold = threshold;
        }

        public int FirstId { get; }
        public int SecondId { get; }
        public double Threshold { get; }
    }

    public class CollisionChecker : IDisposable
    {
        public delegate void CollisionCheckFailedHandler(CollisionInformation collisionInformation, uint depth);

        public delegate void ProximityEventHandler(CollisionProximityInformation collisionProximityInformation);

        private class CheckerObject
        {
            /// <summary>The box of the object's mesh, as a mesh of its corners.</summary>
            public Meshf Box;
            public bool Enabled = true;
            public Frame Position;
        }

        private readonly Dictionary<int, CheckerObject> objects = new Dictionary<int, CheckerObject>();
        private readonly Dictionary<(int, int), double> pairs = new Dictionary<(int, int), double>();
        private int nextId = 1;
        private bool disposed;

        /// <summary>
        /// The stand-in checks boxes at the current positions only, so it takes neither the
        /// tolerance, the log file nor the flags for checking between two positions.
        /// </summary>
        public CollisionChecker(double tolerance, string logFile, bool checkBetweenMovesMoving, bool checkBetweenMovesStatic)
        {
        }

        public event CollisionCheckFailedHandler CollisionCheckFailed;

        public event ProximityEventHandler InProximity;

        public bool ForceStaticModeForPairsWithoutTools { get; set; }

        /// <summary>Adds a mesh object at the identity position; returns its id.</summary>
        public int AddObject(Meshf mesh)
        {
            return Add(mesh);
        }

        /// <summary>Adds a tool object meshed with the profile tolerance; returns its id.</summary>
        public int AddObject(Tool tool, double profileTolerance)
        {
            return Add(tool.CreateToolMeshF(profileTolerance, ToolMeshType.AllAdditive));
        }

        /// <summary>Removes the object and every pair it belongs to.</summary>
        public void RemoveObject(int id)
        {
            objects.Remove(id);
            var stale = new List<(int, int)>();
            foreach ((int, int) pair in pairs.Keys)
            {
                if (pair.Item1 == id || pair.Item2 == id)
                {
                    stale.Add(pair);
                }
            }
            foreach ((int, int) pair in stale)
            {
                pairs.Remove(pair);
            }
        }

        public void EnableObject(int id, bool enabled)
        {
            if (objects.TryGetValue(id, out CheckerObject obj))
            {
                obj.Enabled = enabled;
            }
        }

        /// <summary>Checks the two objects against each other, alerting within the safety distance.</summary>
        public void AddCollisionPair(int firstId, int secondId, double safetyDistance)
        {
            pairs[(System.Math.Min(firstId, secondId), System.Math.Max(firstId, secondId))] = safetyDistance;
        }

        /// <summary>The object moved from one position to the other; the last position is kept.</summary>
        public void ObjectChanged(int id, TransformationMatrixManaged from, TransformationMatrixManaged to)
        {
            if (objects.TryGetValue(id, out CheckerObject obj))
            {
                obj.Position = new Frame(to);
            }
        }

        /// <summary>
        /// Checks the pairs of enabled objects at the current positions: overlapping boxes collide
        /// (not reported with proximityOnly), boxes less than the pair's safety distance apart are
        /// in proximity. The stand-in compares boxes only, so a collision has depth 0.
        /// </summary>
        public void CheckCollision(bool proximityOnly)
        {
            foreach (KeyValuePair<(int, int), double> pair in pairs)
            {
                if (objects.TryGetValue(pair.Key.Item1, out CheckerObject first) && first.Enabled
                    && objects.TryGetValue(pair.Key.Item2, out CheckerObject second) && second.Enabled)
                {
                    float gap = VerifierGeometry.Gap(VerifierGeometry.TransformedBox(first.Box, first.Position),
                                                     VerifierGeometry.TransformedBox(second.Box, second.Position));
                    if (gap < 0 && !proximityOnly)
                    {
                        CollisionCheckFailed?.Invoke(new CollisionInformation(pair.Key.Item1, pair.Key.Item2), 0);
                    }
                    else if (gap < pair.Value)
                    {
                        InProximity?.Invoke(new CollisionProximityInformation(pair.Key.Item1, pair.Key.Item2, pair.Value));
                    }
                }
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            objects.Clear();
            pairs.Clear();
            disposed = true;
        }

        private int Add(Meshf mesh)
        {
            int id = nextId++;
            objects.Add(id, new CheckerObject { Box = VerifierGeometry.CreateBox(mesh.BoundingBox, mesh.Units) });
            return id;
        }
    }
}
