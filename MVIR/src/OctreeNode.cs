/*
 * Builds an octree over a mesh's faces and finds the faces a ray hits. Add pushes a face down one
 * level at a time into every child box the triangle intersects. It creates children on demand
 * under a lock on the child array and stores faces in concurrent stacks, so inserts can run in
 * parallel. Faces are stored only at nodes reached when level drops to zero. TestRay descends only
 * into children whose box the ray hits, and at nodes without children it tests each stored face,
 * appending the hit index and distance to the caller's lists. The root's Box must be set before
 * any Add, because every child box is cut from it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace MVIR
{
    public class OctreeNode
    {
        /// <summary>
        /// Counts the children this node has created. It is incremented only under the Childs lock,
        /// and TestRay reads it to tell a leaf from an inner node.
        /// </summary>
        private int childCount = 0;

        public BoundingBox Box { get; set; }

        public ConcurrentStack<int> FaceIndices { get; set; }

        public OctreeNode[] Childs { get; set; }

        public OctreeNode()
        {
            FaceIndices = new ConcurrentStack<int>();
            Childs = new OctreeNode[8];
        }

        /// <summary>
        /// A face that spans several child boxes is added to each of them, so one index can sit in
        /// many leaves and TestRay can list it more than once. The lock covers only the
        /// fetch-or-create step; the recursion runs outside it, so threads working in different
        /// subtrees do not block each other.
        /// </summary>
        public void Add(Mesh mesh, int faceIndex, int level)
        {
            var face = mesh.Faces[faceIndex];
            var v0 = mesh.Vertices[face.V0];
            var v1 = mesh.Vertices[face.V1];
            var v2 = mesh.Vertices[face.V2];

            // At the requested depth the face is stored here and no children are made. With level
            // 0 at the root, every face lands in the root itself.
            if (level <= 0)
            {
                FaceIndices.Push(faceIndex);
                return;
            }

            for (int i = 0; i < 8; i++)
            {
                BoundingBox childBox = GetChildBoundingBox(i);

                if (CollisionTest.Test(ref childBox, ref v0, ref v1, ref v2))
                {
                    OctreeNode next;
                    lock (Childs)
                    {
                        next = Childs[i];
                        if (next == null)
                        {
                            next = new OctreeNode();
                            next.Box = childBox;
                            Childs[i] = next;
                            childCount++;
                        }
                    }

                    next.Add(mesh, faceIndex, level - 1);
                }
            }
        }

        /// <summary>
        /// Splits Box at its centre. Bit 0 of the index selects the upper X half, bit 1 the upper Y
        /// half and bit 2 the upper Z half. For a box from (0,0,0) to (2,2,2), index 5 gives
        /// (1,0,1) to (2,1,2).
        /// </summary>
        private BoundingBox GetChildBoundingBox(int index)
        {
            var min = Box.Min;
            var max = Box.Max;
            var half = (Box.Max + Box.Min) * 0.5;

            switch (index)
            {
                case 0:
                    return new BoundingBox(min, half);
                case 1:
                    return new BoundingBox(new Vector3(half.X, min.Y, min.Z), new Vector3(max.X, half.Y, half.Z));
                case 2:
                    return new BoundingBox(new Vector3(min.X, half.Y, min.Z), new Vector3(half.X, max.Y, half.Z));
                case 3:
                    return new BoundingBox(new Vector3(half.X, half.Y, min.Z), new Vector3(max.X, max.Y, half.Z));
                case 4:
                    return new BoundingBox(new Vector3(min.X, min.Y, half.Z), new Vector3(half.X, half.Y, max.Z));
                case 5:
                    return new BoundingBox(new Vector3(half.X, min.Y, half.Z), new Vector3(max.X, half.Y, max.Z));
                case 6:
                    return new BoundingBox(new Vector3(min.X, half.Y, half.Z), new Vector3(half.X, max.Y, max.Z));
                case 7:
                    return new BoundingBox(half, max);
                default:
                    throw new Exception("Out of Index!");
            }
        }

        public void TestRay(Mesh mesh, 
            ref Vector3 rayOrigin, 
            ref Vector3 rayDirection, 
            List<int> results, 
            List<double> distances,
            bool testBotSide)
        {
            // Leaf
            if (childCount == 0)
            {
                // A face whose triangle intersects none of an inner node's child boxes is stored
                // nowhere, so it can never be hit here.
                foreach (int index in FaceIndices)
                {
                    var face = mesh.Faces[index];

                    var v0 = mesh.Vertices[face.V0];
                    var v1 = mesh.Vertices[face.V1];
                    var v2 = mesh.Vertices[face.V2];

                    double distance;
                    if (CollisionTest.Test(ref rayOrigin, ref rayDirection, ref v0, ref v1, ref v2, out distance))
                    {
                        results.Add(index);
                        distances.Add(distance);
                    }
                    else if(testBotSide)
                    {
                        // After a front-side miss, the test is retried with v1 and v2 swapped,
                        // which reverses the winding order. Because the retry runs only after a
                        // miss, a face is added at most once per leaf.
                        if (CollisionTest.Test(ref rayOrigin, ref rayDirection, ref v0, ref v2, ref v1, out distance))
                        {
                            results.Add(index);
                            distances.Add(distance);
                        }
                    }
                }

                return;
            }

            // Children are visited in index order 0 to 7, not sorted by distance, so results come
            // out in traversal order. The distances list stays parallel to results.
            foreach (var child in Childs)
            {
                if (child == null)
                    continue;

                if (CollisionTest.Test(child.Box, rayOrigin, rayDirection))
                {
                    child.TestRay(mesh, ref rayOrigin, ref rayDirection, results, distances, testBotSide);
                }
            }
        }

        /// <summary>
        /// Drops this node's stack and child array, so any later Add or TestRay on this node
        /// throws. The children themselves are not cleared; they only lose this node's reference to
        /// them.
        /// </summary>
        public void Clear()
        {
            FaceIndices = null;
            Childs = null;
        }
    }
}
