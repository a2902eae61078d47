/*
 * Stores a triangle as three vertex indices, V0 to V2, plus three adjacent-face slots, A0 to A2,
 * where -1 means no neighbour. Each slot accessor maps position 0, 1 or 2 to a field through a
 * switch and throws on any other position. The removal helper clears whichever slots point at a
 * given face, so a face can be detached from its neighbours without knowing which slot held the
 * link.
 */
using System.Runtime.CompilerServices;

namespace MVIR
{
    public struct Face
    {
        public int V0;

        public int V1;

        public int V2;

        public int A0;

        public int A1;

        public int A2;

        /// <summary>
        /// All three adjacent slots start at -1, so a new face has no neighbours until SetAdjacent
        /// fills them.
        /// </summary>
        public Face(int v0, int v1, int v2)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
            A0 = -1;
            A1 = -1;
            A2 = -1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetAdjacent(int index, int faceIndex)
        {
            switch (index)
            {
                case 0:
                    A0 = faceIndex;
                    break;
                case 1:
                    A1 = faceIndex;
                    break;
                case 2:
                    A2 = faceIndex;
                    break;
                default:
                    throw new System.IndexOutOfRangeException();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetAdjacent(int position)
        {
            switch (position)
            {
                case 0:
                    return A0;
                case 1:
                    return A1;
                case 2:
                    return A2;
                default:
                    throw new System.IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// Unlike the two adjacent-slot accessors, a bad position here throws
        /// ArgumentOutOfRangeException instead of IndexOutOfRangeException, so callers that catch
        /// exceptions must handle both types.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetVertex(int position)
        {
            switch (position)
            {
                case 0:
                    return V0;
                case 1:
                    return V1;
                case 2:
                    return V2;
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns the slot that holds vertexIndex, checking V0, then V1, then V2, so a face that
        /// repeats an index reports the lowest slot. Throws if the vertex is not on this face.
        /// </summary>
        public int GetVertexPosition(int vertexIndex)
        {
            if (V0 == vertexIndex)
                return 0;

            if (V1 == vertexIndex)
                return 1;

            if (V2 == vertexIndex)
                return 2;

            throw new System.ArgumentOutOfRangeException();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool ContainsVertexIndex(int index)
        {
            return V0 == index || V1 == index || V2 == index;
        }

        /// <summary>
        /// Clears every slot equal to faceIndex, not just the first one, and leaves the face
        /// unchanged when no slot matches.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RemoveAdjacentWithFace(int faceIndex)
        {
            if (A0 == faceIndex)
                A0 = -1;

            if (A1 == faceIndex)
                A1 = -1;

            if (A2 == faceIndex)
                A2 = -1;
        }
    }
}
