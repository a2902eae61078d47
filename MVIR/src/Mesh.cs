/*
 * Holds a triangle mesh as index-matched lists of positions, optional normals and colors, and
 * faces that carry three vertex indices and three neighbor slots. It reads the mesh from ASCII PLY
 * or OFF text and writes it back as ASCII PLY. GetVertexSharingFaces builds a vertex-to-face
 * table, and FindAdjacentFaces, ReCalculateNormal and CalculateVerticesVisibility all consume it.
 * FindAdjacentFaces must run before Subdivide, which splits faces chosen by a callback in
 * alternating passes and keeps the neighbor slots consistent through UpdateFaceConnection.
 * Visibility casts a ray from each vertex toward each camera through an octree of faces, and
 * RemoveInvalidVertices and RemoveVertex drop vertices and renumber face indices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace MVIR
{
    /// <summary>
    /// Attribute lists are matched by index: when Normals or Colors is non-empty, entry i belongs
    /// to Vertices[i]. In each face, slot Ak names the face across the edge that runs from vertex
    /// slot k to the next slot, wrapping from 2 to 0. A negative value means no neighbor was found.
    /// </summary>
    public class Mesh
    {
        /// <summary>
        /// List length written before every face row by both PLY writers; only triangles are
        /// stored, so each row reads "3 a b c".
        /// </summary>
        private static readonly int VertexCountInFace = 3;
        /// <summary>
        /// Weights used for centroids, where each of three points is taken times a third, and for
        /// the two points that cut an edge into equal thirds.
        /// </summary>
        private const double ThirdOne = 1.0 / 3.0;
        private const double ThirdTwo = 2.0 / 3.0;

        public List<Vector3> Vertices { get; private set; }
        public List<Vector3> Normals { get; private set; }
        /// <summary>
        /// Unlike the other lists, this one can be replaced from outside, including with null;
        /// Subdivide checks for null before appending colors.
        /// </summary>
        public List<Vector3> Colors { get; set; }
        public List<Face> Faces { get; private set; }
        /// <summary>
        /// Set only by FindAdjacentFaces in this class, and Subdivide refuses to run while it is
        /// false. Later edits to Faces do not clear it.
        /// </summary>
        public bool IsAdjacentCalculated { get; set; }

        /// <summary>
        /// Starts with all four lists empty and none null.
        /// </summary>
        public Mesh()
        {
            Vertices = new List<Vector3>();
            Normals = new List<Vector3>();
            Colors = new List<Vector3>();
            Faces = new List<Face>();
        }

        /// <summary>
        /// Parses an ASCII PLY file with a line-driven state machine: magic word, format line, a
        /// header of elements and properties, then one body line per element record in header
        /// order. Vertex properties of type float or uchar named x/y/z, nx/ny/nz and red/green/blue
        /// (or diffuse_*) fill the position, normal and color lists. Faces must be lists of exactly
        /// three indices. Setting flip swaps the second and third index of each face, which
        /// reverses its winding.
        /// </summary>
        public static Mesh LoadFromPly(string path, bool flip = false)
        {
            Mesh mesh = new Mesh();
            // Current parsing stage; it only moves forward.
            PlyReadState state = PlyReadState.MagicNumber;
            // Elements in the order the header declares them; body lines are consumed in this same
            // order.
            List<PlyElement> elements = new List<PlyElement>();
            PlyElement elementHandle = null;

            // elementIndex selects the element whose records are being read, and
            // elementIterateCount counts the records already read for it.
            int elementIndex = 0;
            int elementIterateCount = 0;

            // These flags are set by the first matching property and never cleared. Once any
            // record has set one, every later vertex record adds an entry to that list, using
            // whatever the accumulator holds at that point.
            bool readPos = false;
            bool readNormal = false;
            bool readColor = false;

            // Accumulators reused across records. They are reset only at end_header and when the
            // element changes, so a vertex record that lacks a component keeps the value from the
            // previous record.
            Vector3 v = Vector3.Zero;  // Position
            Vector3 n = Vector3.Zero;  // Normal
            Vector3 c = Vector3.Zero;  // Color
            List<int> f = null;        // Face vertex indices

            // FileMode.Open requires the file to exist; the stream and reader are closed when
            // parsing finishes or throws.
            using (FileStream fileStream = new FileStream(path, FileMode.Open))
            using (StreamReader reader = new StreamReader(fileStream))
            {
                string line = null;
                while ((line = reader.ReadLine()) != null)
                {
                    // Blank lines are skipped in every state. The whole line is lowercased, so
                    // keywords and property names match in any case, and comment lines are dropped
                    // in the header and the body alike.
                    if (String.IsNullOrEmpty(line)) continue;
                    line = line.ToLower();

                    if (line.StartsWith("comment")) continue;

                    switch (state)
                    {
                        case PlyReadState.MagicNumber:
                            // The first non-blank, non-comment line must be exactly "ply" after
                            // lowercasing.
                            if (line != "ply")
                            {
                                throw new FormatException();
                            }
                            state = PlyReadState.Format;
                            break;

                        case PlyReadState.Format:
                            {
                                // Expects three space-separated tokens such as "format ascii 1.0".
                                // Binary formats raise NotSupportedException, and any other token
                                // count raises FormatException.
                                string[] items = line.Split(' ');
                                if (items.Length != 3)
                                {
                                    throw new FormatException();
                                }
                                if (items[1] == "ascii")
                                {
                                    state = PlyReadState.Header;
                                    break;
                                }
                                else
                                {
                                    throw new NotSupportedException();
                                }
                            }

                        case PlyReadState.Header:
                            {
                                // Header keywords other than element, property and end_header fall
                                // through the switch and are ignored.
                                string[] items = line.Split(' ');
                                var words = items[0];
                                switch (words)
                                {
                                    case "element":
                                        {
                                            elementHandle = new PlyElement();
                                            elementHandle.Name = items[1];
                                            // int.Parse throws on a missing or non-numeric count,
                                            // so a malformed element line stops the load.
                                            elementHandle.Count = int.Parse(items[2]);
                                            elements.Add(elementHandle);
                                            break;
                                        }

                                    case "property":
                                        {
                                            // A property line is only valid after an element line,
                                            // because it is appended to the most recently declared
                                            // element.
                                            if (elementHandle == null)
                                            {
                                                throw new FormatException();
                                            }
                                            PlyProperty property = new PlyProperty();
                                            // Stores every token after "property". A scalar gives
                                            // [type, name], and a list gives [list, count type,
                                            // index type, name]; the body parsers index into these
                                            // positions.
                                            for (int i = 1; i < items.Length; i++)
                                            {
                                                property.Arguments.Add(items[i]);
                                            }
                                            elementHandle.Properties.Add(property);
                                            break;
                                        }

                                    case "end_header":
                                        {
                                            // Clears the accumulators and selects the first
                                            // declared element before body lines begin.
                                            v.X = v.Y = v.Z = 0.0;
                                            n.X = n.Y = n.Z = 0.0;
                                            c.X = c.Y = c.Z = 0.0;
                                            f = new List<int>();

                                            elementHandle = elements[elementIndex];
                                            state = PlyReadState.ElementBody;
                                            break;
                                        }
                                }
                                break;
                            }

                        case PlyReadState.ElementBody:
                            {
                                // When the current element has received all its declared records,
                                // reading moves to the next element and the accumulators are
                                // cleared, so values from one element do not carry into the next.
                                if (elementIterateCount == elementHandle.Count)
                                {
                                    elementIterateCount = 0;
                                    elementIndex++;
                                    elementHandle = elements[elementIndex];
                                    v.X = v.Y = v.Z = 0.0;
                                    n.X = n.Y = n.Z = 0.0;
                                    c.X = c.Y = c.Z = 0.0;
                                }

                                if (elementIndex >= elements.Count)
                                {
                                    state = PlyReadState.End;
                                    break;
                                }

                                // Body tokens are matched to properties by position: token i is
                                // the value of property i.
                                string[] body = line.Split(' ');

                                switch (elementHandle.Name)
                                {
                                    case "vertex":
                                        {
                                            for (int i = 0; i < elementHandle.Properties.Count; i++)
                                            {
                                                PlyProperty property = elementHandle.Properties[i];
                                                // Only float and uchar scalar types are accepted for
                                                // vertex properties; any other type, including a
                                                // list, raises FormatException. Names not listed
                                                // below are passed over without effect.
                                                switch (property.Arguments[0])
                                                {
                                                    case "float":
                                                        switch (property.Arguments[1])
                                                        {
                                                            // Position
                                                            case "x":
                                                                // Floats are parsed with the invariant culture, so a
                                                                // decimal point is accepted whatever the machine's
                                                                // locale.
                                                                v.X = float.Parse(body[i], CultureInfo.InvariantCulture);
                                                                readPos = true;
                                                                break;

                                                            case "y":
                                                                v.Y = float.Parse(body[i], CultureInfo.InvariantCulture);
                                                                readPos = true;
                                                                break;

                                                            case "z":
                                                                v.Z = float.Parse(body[i], CultureInfo.InvariantCulture);
                                                                readPos = true;
                                                                break;

                                                            // Normal
                                                            case "nx":
                                                                n.X = float.Parse(body[i], CultureInfo.InvariantCulture);
                                                                readNormal = true;
                                                                break;

                                                            case "ny":
                                                                n.Y = float.Parse(body[i], CultureInfo.InvariantCulture);
                                                                readNormal = true;
                                                                break;

                                                            case "nz":
                                                                n.Z = float.Parse(body[i], CultureInfo.InvariantCulture);
                                                                readNormal = true;
                                                                break;

                                                            // Color
                                                            case "diffuse_red":
                                                            case "red":
                                                                c.X = float.Parse(body[i], CultureInfo.InvariantCulture);
                                                                readColor = true;
                                                                break;

                                                            case "diffuse_green":
                                                            case "green":
                                                                c.Y = float.Parse(body[i], CultureInfo.InvariantCulture);
                                                                readColor = true;
                                                                break;

                                                            case "diffuse_blue":
                                                            case "blue":
                                                                c.Z = float.Parse(body[i], CultureInfo.InvariantCulture);
                                                                readColor = true;
                                                                break;
                                                        }
                                                        break;

                                                    // Values here are parsed as bytes, so a token
                                                    // outside 0 to 255 or with a fraction throws. Colors
                                                    // read through this branch stay on the 0-255 scale.
                                                    case "uchar":
                                                        switch (property.Arguments[1])
                                                        {
                                                            case "x":
                                                                v.X = byte.Parse(body[i]);
                                                                readPos = true;
                                                                break;

                                                            case "y":
                                                                v.Y = byte.Parse(body[i]);
                                                                readPos = true;
                                                                break;

                                                            case "z":
                                                                v.Z = byte.Parse(body[i]);
                                                                readPos = true;
                                                                break;

                                                            case "nx":
                                                                n.X = byte.Parse(body[i]);
                                                                readNormal = true;
                                                                break;

                                                            case "ny":
                                                                n.Y = byte.Parse(body[i]);
                                                                readNormal = true;
                                                                break;

                                                            case "nz":
                                                                n.Z = byte.Parse(body[i]);
                                                                readNormal = true;
                                                                break;

                                                            case "diffuse_red":
                                                            case "red":
                                                                c.X = byte.Parse(body[i]);
                                                                readColor = true;
                                                                break;

                                                            case "diffuse_green":
                                                            case "green":
                                                                c.Y = byte.Parse(body[i]);
                                                                readColor = true;
                                                                break;

                                                            case "diffuse_blue":
                                                            case "blue":
                                                                c.Z = byte.Parse(body[i]);
                                                                readColor = true;
                                                                break;
                                                        }
                                                        break;

                                                    default:
                                                        throw new FormatException();
                                                }
                                            }

                                            // A record appends to each list whose flag is set; see
                                            // the flag rule above.
                                            if (readPos)
                                            {
                                                mesh.Vertices.Add(v);
                                            }
                                            if (readNormal)
                                            {
                                                mesh.Normals.Add(n);
                                            }
                                            if (readColor)
                                            {
                                                mesh.Colors.Add(c);
                                            }
                                            break;
                                        }

                                    case "face":
                                        {
                                            // Only the first face property is read. It must be a
                                            // list whose count type is uchar or int and whose
                                            // index type is uint or int.
                                            switch (elementHandle.Properties[0].Arguments[0])
                                            {
                                                case "list":
                                                    int count = 0;

                                                    switch (elementHandle.Properties[0].Arguments[1])
                                                    {
                                                        case "uchar":
                                                        case "int":
                                                            // The leading token is the number of indices on the
                                                            // line; "3 4 7 9" gives count 3 and indices 4, 7 and
                                                            // 9.
                                                            count = int.Parse(body[0]);
                                                            break;

                                                        default:
                                                            throw new FormatException();
                                                    }

                                                    f = new List<int>(count);

                                                    switch (elementHandle.Properties[0].Arguments[2])
                                                    {
                                                        case "uint":
                                                        case "int":
                                                            {
                                                                // The first index is read before the loop. A row
                                                                // whose count is not 3 ends in an exception, either
                                                                // while reading tokens or at the triangle check
                                                                // below.
                                                                f.Add(int.Parse(body[1]));
                                                                for (int i = 1; i < count; i++)
                                                                {
                                                                    f.Add(int.Parse(body[i + 1]));
                                                                }
                                                                break;
                                                            }
                                                        default:
                                                            throw new FormatException();
                                                    }
                                                    break;

                                                default:
                                                    throw new FormatException();
                                            }

                                            if (f.Count != 3)
                                            {
                                                throw new NotSupportedException("Not support non triangle (3-vert) face type.");
                                            }

                                            Face face;
                                            // With flip, (a, b, c) becomes (a, c, b): the same
                                            // triangle traversed the other way. This reverses the
                                            // normal GetNormalFromFace computes and the edge
                                            // directions GetMateFace matches.
                                            if(!flip)
                                            {
                                                face = new Face(f[0], f[1], f[2]);
                                            }
                                            else
                                            {
                                                face = new Face(f[0], f[2], f[1]);
                                            }
                                            mesh.Faces.Add(face);
                                            break;
                                        }
                                }

                                // Counts every record, including records of elements other than
                                // vertex and face, whose lines are otherwise ignored.
                                elementIterateCount++;
                                break;
                            }
                    }
                }
            }
            return mesh;
        }

        /// <summary>
        /// Reads an OFF file: the header word, a counts line, vertexCount lines of x y z, then
        /// triangle lines "3 a b c". Lines that are empty or start with # are skipped. After the
        /// vertices, every remaining line is parsed as a face, and the face count read from the
        /// header is not consulted.
        /// </summary>
        public static Mesh LoadFromOff(string path)
        {
            Mesh mesh = new Mesh();
            int state = 0;
            int vertexCount = -1;
            int faceCount = -1;

            using (FileStream fileStream = new FileStream(path, FileMode.Open))
            using (StreamReader reader = new StreamReader(fileStream))
            {
                string line = null;
                while ((line = reader.ReadLine()) != null)
                {
                    if (String.IsNullOrEmpty(line) || line.StartsWith("#"))
                    {
                        continue;
                    }
                    switch (state)
                    {
                        case 0:     // Read "OFF"
                            // Compared without lowercasing or trimming, so the header line must be
                            // exactly "OFF".
                            if (line != "OFF")
                            {
                                throw new FileFormatException();
                            }
                            state++;
                            break;

                        case 1:     // Read Vertices count
                            {
                                // Takes the first two tokens as the vertex and face counts; a
                                // third edge count, if present, is ignored.
                                string[] val = line.Trim().Split(' ');
                                vertexCount = int.Parse(val[0]);
                                faceCount = int.Parse(val[1]);
                                state++;
                                break;
                            }

                        case 2:     // Read Vertices
                            {
                                string[] val = line.Trim().Split(' ');
                                // Coordinates are parsed as double in the invariant culture;
                                // tokens after the third, such as per-vertex colors, are ignored.
                                Vector3 pos = new Vector3(double.Parse(val[0], CultureInfo.InvariantCulture), double.Parse(val[1], CultureInfo.InvariantCulture), double.Parse(val[2], CultureInfo.InvariantCulture));
                                mesh.Vertices.Add(pos);
                                // Switches to face reading once exactly vertexCount vertices have
                                // been read.
                                if (mesh.Vertices.Count == vertexCount)
                                {
                                    state++;
                                }
                                break;
                            }

                        case 3:     // Read Faces
                            {
                                string[] val = line.Trim().Split(' ');
                                // Only triangles are supported; a face line starting with any
                                // other count throws NotSupportedException.
                                if (int.Parse(val[0]) != 3)
                                {
                                    throw new NotSupportedException();
                                }
                                // Only the vertex slots are filled here; neighbor slots are
                                // computed later by FindAdjacentFaces.
                                Face face = new Face();
                                face.V0 = int.Parse(val[1]);
                                face.V1 = int.Parse(val[2]);
                                face.V2 = int.Parse(val[3]);
                                mesh.Faces.Add(face);
                                break;
                            }
                    }
                }
            }
            return mesh;
        }

        /// <summary>
        /// Writes ASCII PLY in a fixed layout that LoadFromPly reads back. Positions are written as
        /// float, normals as float when Normals is non-empty, colors as uchar when Colors is
        /// non-empty, and faces as uchar-counted uint index lists. Throws when there are no
        /// vertices.
        /// </summary>
        public void SaveToPly(string path)
        {
            if (Vertices.Count == 0)
            {
                throw new Exception("PLY mesh must have vertices.");
            }

            // FileMode.Create makes a new file or truncates an existing one.
            using (FileStream stream = new FileStream(path, FileMode.Create))
            using (StreamWriter writer = new StreamWriter(stream, Encoding.GetEncoding("ascii")))
            {
                // Attribute blocks are declared whenever the list has any entry; each vertex line
                // then appends normal and color values only for indices the list covers.
                bool hasNormal = (this.Normals.Count != 0);
                bool hasColor = (this.Colors.Count != 0);

                writer.WriteLine("ply");
                writer.WriteLine("format ascii 1.0");
                writer.WriteLine("element vertex {0}", Vertices.Count);
                writer.WriteLine("property float x");
                writer.WriteLine("property float y");
                writer.WriteLine("property float z");

                if (hasNormal)
                {
                    writer.WriteLine("property float nx");
                    writer.WriteLine("property float ny");
                    writer.WriteLine("property float nz");
                }

                if (hasColor)
                {
                    writer.WriteLine("property uchar red");
                    writer.WriteLine("property uchar green");
                    writer.WriteLine("property uchar blue");
                }

                writer.WriteLine("element face {0}", Faces.Count);
                writer.WriteLine("property list uchar uint vertex_indices");
                writer.WriteLine("end_header");

                for (int i = 0; i < Vertices.Count; i++)
                {
                    Vector3 v = Vertices[i];
                    Vector3 n = Vector3.Zero;
                    Vector3 c = Vector3.Zero;

                    // Positions are narrowed to float and formatted with the invariant culture.
                    writer.Write(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", (float)v.X, (float)v.Y, (float)v.Z));
                    if (hasNormal && i < Normals.Count)
                    {
                        n = Normals[i];
                        writer.Write(string.Format(CultureInfo.InvariantCulture, " {0} {1} {2}", (float)n.X, (float)n.Y, (float)n.Z));
                    }
                    if (hasColor && i < Colors.Count)
                    {
                        c = Colors[i];
                        // Color components are cast to byte, which drops the fraction, so colors
                        // are expected on a 0-255 scale; a component of 127.9 is written as 127.
                        writer.Write(" {0} {1} {2}", (byte)c.X, (byte)c.Y, (byte)c.Z);
                    }

                    writer.WriteLine();
                }

                foreach (Face face in Faces)
                {
                    // Each face row is the constant 3 followed by the indices, matching the "list
                    // uchar uint" declaration.
                    writer.WriteLine("{0} {1} {2} {3}", VertexCountInFace,
                        face.V0, face.V1, face.V2);
                }
            }
        }

        /// <summary>
        /// Writes the same layout as SaveToPly, but each vertex color comes from its normal rather
        /// than from Colors. Each component in -1..1 is mapped to 0..255 by (c + 1) / 2 * 255, and
        /// y and z are negated first. A mesh without normals is rejected with an exception.
        /// </summary>
        public void SaveToPlyNormalMap(string path)
        {
            if (Vertices.Count == 0)
            {
                throw new Exception("PLY mesh must have vertices.");
            }

            using (FileStream stream = new FileStream(path, FileMode.Create))
            using (StreamWriter writer = new StreamWriter(stream, Encoding.GetEncoding("ascii")))
            {
                bool hasNormal = (this.Normals.Count != 0);

                writer.WriteLine("ply");
                writer.WriteLine("format ascii 1.0");
                writer.WriteLine("element vertex {0}", Vertices.Count);
                writer.WriteLine("property float x");
                writer.WriteLine("property float y");
                writer.WriteLine("property float z");

                if (hasNormal)
                {
                    writer.WriteLine("property float nx");
                    writer.WriteLine("property float ny");
                    writer.WriteLine("property float nz");
                }
                else
                {
                    throw new Exception("PLY mesh must have normals.");
                }

                writer.WriteLine("property uchar red");
                writer.WriteLine("property uchar green");
                writer.WriteLine("property uchar blue");
                writer.WriteLine("element face {0}", Faces.Count);
                writer.WriteLine("property list uchar uint vertex_indices");
                writer.WriteLine("end_header");

                for (int i = 0; i < Vertices.Count; i++)
                {
                    Vector3 v = Vertices[i];
                    Vector3 n = Vector3.Zero;

                    writer.Write(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", (float)v.X, (float)v.Y, (float)v.Z));
                    if (hasNormal && i < Normals.Count)
                    {
                        n = Normals[i];
                        var nx = n.X;
                        var ny = n.Y;
                        var nz = n.Z;
                        writer.Write(string.Format(CultureInfo.InvariantCulture, " {0} {1} {2}", (float)nx, (float)ny, (float)nz));
                        // Example: n = (0, 0, -1) gives red (0+1)*0.5*255 = 127.5 -> 127, green
                        // 127, and blue (1+1)*0.5*255 = 255. n = (1, 0, 0) gives 255, 127, 127,
                        // and a zero normal gives 127, 127, 127.
                        writer.Write(" {0} {1} {2}", (byte)((nx + 1.0) * 0.5 * 255), (byte)((-ny + 1.0) * 0.5 * 255), (byte)((-nz + 1.0) * 0.5 * 255));
                    }

                    writer.WriteLine();
                }

                foreach (Face face in Faces)
                {
                    writer.WriteLine("{0} {1} {2} {3}", VertexCountInFace,
                        face.V0, face.V1, face.V2);
                }
            }
        }

        /// <summary>
        /// Builds, for every vertex index, the list of face indices that use it, in ascending face
        /// order. Faces 0 = (0,1,2) and 1 = (2,1,3) give vertex 1 -&gt; [0,1], vertex 2 -&gt; [0,1]
        /// and vertex 3 -&gt; [1]. A vertex that no face uses gets an empty list, and a face index
        /// outside the vertex range throws. The table reflects the faces at call time and does not
        /// follow later changes.
        /// </summary>
        public List<List<int>> GetVertexSharingFaces()
        {
            List<List<int>> vertexSharingFaces = new List<List<int>>();
            for (int i = 0, Length = Vertices.Count; i < Length; i++)
            {
                vertexSharingFaces.Add(new List<int>());
            }

            for (int i = 0; i < Faces.Count; i++)
            {
                Face face = Faces[i];
                vertexSharingFaces[face.V0].Add(i);
                vertexSharingFaces[face.V1].Add(i);
                vertexSharingFaces[face.V2].Add(i);
            }

            return vertexSharingFaces;
        }

        /// <summary>
        /// Fills each face's three neighbor slots: A0 across edge V0-V1, A1 across V1-V2 and A2
        /// across V2-V0. A slot gets -1 when GetMateFace finds no match. The table passed in must
        /// come from GetVertexSharingFaces on the current faces.
        /// </summary>
        public void FindAdjacentFaces(List<List<int>> vertexSharingFaces)
        {
            for (int i = 0; i < Faces.Count; i++)
            {
                Face face = Faces[i];
                face.A0 = GetMateFace(i, vertexSharingFaces, face.V0, face.V1);
                face.A1 = GetMateFace(i, vertexSharingFaces, face.V1, face.V2);
                face.A2 = GetMateFace(i, vertexSharingFaces, face.V2, face.V0);
                Faces[i] = face;
            }

            IsAdjacentCalculated = true;
        }

        /// <summary>
        /// Rebuilds Normals from scratch with one entry per vertex. Each entry is the normalized
        /// sum of the unit normals of the faces around the vertex, so every face counts equally
        /// whatever its area. Neighbor normals (0,0,1) and (1,0,0) sum to (1,0,1), stored as about
        /// (0.707, 0, 0.707). A vertex with no usable face gets the zero vector.
        /// </summary>
        public void ReCalculateNormal()
        {
            Normals.Clear();

            int vertCount = Vertices.Count;
            List<List<int>> vertexSharingFaces = GetVertexSharingFaces();

            for (int vi = 0; vi < vertCount; vi++)
            {
                List<int> sharingFaces = vertexSharingFaces[vi];
                Vector3 n = Vector3.Zero;
                int normalCount = 0;

                foreach (int faceIndex in sharingFaces)
                {
                    var faceNormal = GetNormalFromFace(faceIndex);
                    // Faces whose normal has a NaN component are left out, so that one such face
                    // cannot turn the whole vertex sum into NaN.
                    if (!double.IsNaN(faceNormal.X) && !double.IsNaN(faceNormal.Y) && !double.IsNaN(faceNormal.Z))
                    {
                        n += GetNormalFromFace(faceIndex);
                        normalCount++;
                    }
                }

                // normalCount only records whether any face contributed; the sum is normalized,
                // not divided by the count.
                if (normalCount != 0)
                {
                    Normals.Add((n).Normalized);
                }
                else
                {
                    Normals.Add(Vector3.Zero);
                }
            }
        }

        /// <summary>
        /// Unit normal of a face from the cross product of its two edges leaving V0, (V1 - V0) x
        /// (V2 - V0), so its direction follows the winding. For V0 = (0,0,0), V1 = (1,0,0) and V2 =
        /// (0,1,0), the result is (1,0,0) x (0,1,0) = (0,0,1).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Vector3 GetNormalFromFace(int faceIndex)
        {
            Face face = Faces[faceIndex];
            Vector3 v0 = Vertices[face.V0];
            Vector3 v1 = Vertices[face.V1];
            Vector3 v2 = Vertices[face.V2];

            Vector3 edgeU = v1 - v0;
            Vector3 edgeV = v2 - v0;
            Vector3 faceNormal;
            Vector3.Cross(ref edgeU, ref edgeV, out faceNormal);
            faceNormal.Normalize();

            return faceNormal;
        }

        /// <summary>
        /// Returns, for each vertex, the indices of the cameras that see it, in ascending camera
        /// order. A camera is kept when three tests pass: the vertex normal does not point along
        /// the camera's look direction, the vertex projects inside the image, and a ray from the
        /// vertex toward the camera hits, at a positive distance, no face other than those touching
        /// the vertex. An octreeLevel below 1 lets the depth be chosen from the vertex count.
        /// </summary>
        public List<List<int>> CalculateVerticesVisibility(List<Camera> cameras, int octreeLevel)
        {
            if (Normals == null) Normals = new List<Vector3>();

            // Normals are recomputed whenever their count differs from the vertex count, which
            // replaces any loaded normals, so every vertex has a normal for the checks below.
            if (Normals.Count != Vertices.Count)
            {
                ReCalculateNormal();
            }

            List<List<int>> vertexSharingFaces = GetVertexSharingFaces();

            // The automatic depth counts how many times 1 must be multiplied by 8 to reach at
            // least the vertex count, then adds one. For 1000 vertices the steps are 8, 64, 512,
            // 4096, four in all, giving depth 5. With one vertex or none the loop does not run and
            // the depth is 1.
            if (octreeLevel < 1)
            {
                octreeLevel = 0;
                int triCount = 1;
                while (triCount < Vertices.Count)
                {
                    triCount *= 8;
                    octreeLevel++;
                }
                octreeLevel += 1;
            }

            OctreeNode root = new OctreeNode();

            // The root box encloses all vertices, so the corners of every face fall inside it.
            BoundingBox box = BoundingBox.Create(this.Vertices);
            root.Box = box;

            // root.Add is called concurrently, once for each face index, with this mesh and the
            // chosen depth.
            Parallel.For(
                0,
                Faces.Count,
                (int face) => root.Add(this, face, octreeLevel));

            // One list per vertex is created before the parallel loop, so each iteration only
            // writes to the list at its own vertex index and the outer list never grows
            // concurrently.
            List<List<int>> visibility = new List<List<int>>();
            for (int vi = 0; vi < Vertices.Count; vi++)
            {
                visibility.Add(new List<int>());
            }

            Parallel.For(
                0,
                Vertices.Count,
                (int i) =>
                {
                    Vector3 pos = this.Vertices[i];
                    Vector3 normal = this.Normals[i];

                    // Scratch lists belong to a single vertex iteration and are cleared before
                    // each camera's ray test.
                    List<double> dists = new List<double>();
                    List<int> faces = new List<int>();
                    List<int> sharingFaces = vertexSharingFaces[i];

                    for (int cami = 0; cami < cameras.Count; cami++)
                    {
                        Camera camera = cameras[cami];
                        // A vertex whose normal has a positive dot product with the look direction
                        // faces away from this camera and is skipped; a zero normal bypasses this
                        // test.
                        Vector3 toLookVec = camera.LookDirection;

                        // Normal Check
                        if (normal != Vector3.Zero && Vector3.Dot(toLookVec, normal) > 0) continue;

                        // Camera Frustum Check
                        Vector2 screenPos = camera.Project(pos);
                        // Only projections inside the image count: 0 <= x < Width and 0 <= y <
                        // Height.
                        if (screenPos.X < 0 || screenPos.X >= camera.Width
                            || screenPos.Y < 0 || screenPos.Y >= camera.Height) continue;

                        dists.Clear();
                        faces.Clear();

                        // The ray starts at the vertex itself and points toward the camera
                        // position, scaled to unit length.
                        Vector3 toCameraVec = camera.Position - pos;
                        toCameraVec.Normalize();
                        // The loop below reads dists[fi] as the distance at which the ray meets
                        // faces[fi].
                        root.TestRay(this, ref pos, ref toCameraVec, faces, distances: dists, testBotSide: true);

                        // Despite its name, this flag is set when the ray is blocked by a hit on a
                        // face that does not touch the vertex, at a distance above zero. The
                        // camera is recorded only while the flag stays false.
                        bool isVisible = false;

                        if (faces.Count > 0)
                        {
                            for (int fi = 0; fi < faces.Count; fi++)
                            {
                                int face = faces[fi];
                                // Faces that contain the vertex are ignored, since the ray starts
                                // on their surface.
                                if (sharingFaces.Contains(face)) continue;

                                if (dists[fi] > 0)
                                {
                                    isVisible = true;
                                    break;
                                }
                            }
                        }

                        if (!isVisible)
                        {
                            visibility[i].Add(cami);
                        }
                    }
                });

            return visibility;
        }

        /// <summary>
        /// Refines the faces CheckCondition accepts, in passes, until a pass splits none. Even
        /// passes put a vertex at each chosen face's centroid and split the face into three. Odd
        /// passes do the same for interior faces, but a face with a boundary edge is split by two
        /// vertices at the thirds of that edge. After each pass, pairs of freshly split faces that
        /// meet across an old edge have that edge flipped. The loop ends only when CheckCondition
        /// rejects every face queued in a pass.
        /// </summary>
        public void Subdivide(Func<Mesh, int, bool> CheckCondition, Action<Mesh, int, int, int, int> AfterAddingVertex)
        {
            if (!IsAdjacentCalculated)
            {
                throw new Exception("You must call FindAdjacentFaces() before Subdivide().");
            }

            // subQueue holds the faces examined in the current pass, and nextSubQueue collects the
            // faces that pass produces. Only those produced faces are examined in the next pass,
            // so a face left unsplit is not offered to CheckCondition again.
            List<int> subQueue = new List<int>();
            List<int> nextSubQueue = new List<int>();
            // One flag per face, extended as faces are appended, marking faces created in this
            // pass that may take part in an edge flip.
            List<bool> faceSubChecked = new List<bool>();

            for (int i = 0; i < Faces.Count; i++)
            {
                faceSubChecked.Add(false);
                subQueue.Add(i);
            }

            // 3. if (any marked faces) go to 1
            bool isExisted = true;
            // Pass counter whose parity chooses between the two split rules.
            int count = 0;
            while (isExisted)
            {
                isExisted = false;

                // 1. divide all marked faces
                int candidate = 0;
                foreach (int faceIndex in subQueue)
                {
                    // CheckCondition sees the mesh as it stands, including the splits already made
                    // earlier in this pass.
                    if (CheckCondition(this, faceIndex))
                    {
                        ++candidate;
                        isExisted = true;

                        // The face is read from the list at this point, so neighbor slots
                        // rewritten by earlier splits in the same pass are picked up.
                        Face face = Faces[faceIndex];
                        int v0i = face.V0;
                        int v1i = face.V1;
                        int v2i = face.V2;
                        // Neighbors across edges V0-V1, V1-V2 and V2-V0, saved before the face is
                        // overwritten.
                        int a0i = face.A0;
                        int a1i = face.A1;
                        int a2i = face.A2;
                        int vertCount = -1;

                        // On an even pass every chosen face, boundary or not, gets the centroid
                        // split.
                        if (count % 2 == 0)
                        {
                            // The centroid is (V0 + V1 + V2) / 3. The color and normal lists get a
                            // matching averaged entry when they are non-empty, which keeps them
                            // index-matched with Vertices.
                            Vector3 midPoint = this.GetMidVertex(face.V0, face.V1, face.V2);
                            int vertIndex = this.Vertices.Count;
                            this.Vertices.Add(midPoint);
                            if (this.Colors != null && this.Colors.Count != 0)
                            {
                                this.Colors.Add(this.GetMidColor(face.V0, face.V1, face.V2));
                            }
                            if (this.Normals != null && this.Normals.Count != 0)
                            {
                                Normals.Add(this.GetMidNormal(face.V0, face.V1, face.V2));
                            }
                            if (AfterAddingVertex != null)
                            {
                                // The callback receives the parent's three corner indices and the
                                // index of the new vertex.
                                AfterAddingVertex(this, v0i, v1i, v2i, vertIndex);
                            }

                            // The children keep the parent's winding and each has the centroid in
                            // slot 0, so each child's slot-1 edge is one of the parent's outer
                            // edges.
                            Face f0 = new Face(vertIndex, v0i, v1i);
                            Face f1 = new Face(vertIndex, v1i, v2i);
                            Face f2 = new Face(vertIndex, v2i, v0i);

                            // The first child reuses the parent's index, so outside neighbors that
                            // referred to the parent still reach a face on that edge; the other
                            // two children are appended.
                            this.Faces[faceIndex] = f0;
                            int f1i = this.Faces.Count;
                            this.Faces.Add(f1);
                            int f2i = this.Faces.Count;
                            this.Faces.Add(f2);

                            // Links each child to its two siblings and, through slot 1, to the
                            // outer neighbor; UpdateFaceConnection also points that neighbor back
                            // at the child.
                            UpdateFaceConnection(faceIndex, 0, f2i);
                            UpdateFaceConnection(faceIndex, 1, a0i);
                            UpdateFaceConnection(faceIndex, 2, f1i);
                            UpdateFaceConnection(f1i, 0, faceIndex);
                            UpdateFaceConnection(f1i, 1, a1i);
                            UpdateFaceConnection(f1i, 2, f2i);
                            UpdateFaceConnection(f2i, 0, f1i);
                            UpdateFaceConnection(f2i, 1, a2i);
                            UpdateFaceConnection(f2i, 2, faceIndex);

                            nextSubQueue.Add(faceIndex);
                            nextSubQueue.Add(f1i);
                            nextSubQueue.Add(f2i);

                            // The parent index and both new faces are flagged as candidates for
                            // the flip step.
                            faceSubChecked[faceIndex] = true;
                            faceSubChecked.Add(true);
                            faceSubChecked.Add(true);

                            continue;
                        }

                        // On an odd pass, a face with at least one missing neighbor has only its
                        // first boundary edge split, checked in the order A0, A1, A2.
                        if (face.A0 < 0 || face.A1 < 0 || face.A2 < 0)
                        {
                            vertCount = this.Vertices.Count;

                            // Indices that the two edge vertices will receive; they are appended
                            // after the faces are rebuilt, at the end of this branch.
                            int v0final = vertCount;
                            int v1final = vertCount + 1;

                            nextSubQueue.Add(faceIndex);

                            // Edge on the mesh boundary
                            int edgeStart;
                            int edgeEnd;

                            // Divide the side of the face that has the mesh boundary
                            {
                                // Face to divide
                                int v0 = face.V0;
                                int v1 = face.V1;
                                int v2 = face.V2;

                                // Boundary edge V0-V1, with p = v0final one third of the way from
                                // V0 and q = v1final two thirds of the way. The parent becomes (p,
                                // q, V2), and the other pieces are (p, V2, V0) and (q, V1, V2),
                                // all with the parent's winding.
                                if (a0i < 0)
                                {
                                    edgeStart = v0;
                                    edgeEnd = v1;

                                    // Create new face
                                    Face fa1 = new Face(v0final, v1final, v2);
                                    Face fa2 = new Face(v0final, v2, v0);
                                    Face fa3 = new Face(v1final, v1, v2);

                                    // Update current face
                                    this.Faces[faceIndex] = fa1;

                                    // Push to the vector
                                    int newFa2 = this.Faces.Count;
                                    this.Faces.Add(fa2);

                                    int newFa3 = this.Faces.Count;
                                    this.Faces.Add(fa3);

                                    // Update connection info
                                    UpdateFaceConnection(faceIndex, 2, newFa2);
                                    UpdateFaceConnection(faceIndex, 1, newFa3);
                                    // Each side piece carries an old outer edge in slot 1, which
                                    // is linked back to the parent's neighbor across it: V2-V0 for
                                    // the piece at V0 and V1-V2 for the piece at V1.
                                    UpdateFaceConnection(newFa2, 1, a2i);
                                    UpdateFaceConnection(newFa3, 1, a1i);

                                    // Add to queue
                                    nextSubQueue.Add(newFa2);
                                    nextSubQueue.Add(newFa3);
                                }
                                else if (a1i < 0)
                                {
                                    // The same cut on edge V1-V2, giving pieces (p, q, V0), (p,
                                    // V0, V1) and (q, V2, V0), with p nearer V1.
                                    edgeStart = v1;
                                    edgeEnd = v2;

                                    // Create new face
                                    Face fa1 = new Face(v0final, v1final, v0);
                                    Face fa2 = new Face(v0final, v0, v1);
                                    Face fa3 = new Face(v1final, v2, v0);

                                    // Update current face
                                    this.Faces[faceIndex] = fa1;

                                    // Push to the vector
                                    int fa2i = this.Faces.Count;
                                    this.Faces.Add(fa2);

                                    int fa3i = this.Faces.Count;
                                    this.Faces.Add(fa3);

                                    // Update connection info
                                    UpdateFaceConnection(faceIndex, 2, fa2i);
                                    UpdateFaceConnection(faceIndex, 1, fa3i);
                                    UpdateFaceConnection(fa2i, 1, a0i);
                                    UpdateFaceConnection(fa3i, 1, a2i);

                                    // Add to queue
                                    nextSubQueue.Add(fa2i);
                                    nextSubQueue.Add(fa3i);
                                }
                                else
                                {
                                    // Remaining case, edge V2-V0, giving pieces (p, q, V1), (p,
                                    // V1, V2) and (q, V0, V1), with p nearer V2.
                                    edgeStart = v2;
                                    edgeEnd = v0;

                                    // Create new face
                                    Face fa1 = new Face(v0final, v1final, v1);
                                    Face fa2 = new Face(v0final, v1, v2);
                                    Face fa3 = new Face(v1final, v0, v1);

                                    // Update current face
                                    this.Faces[faceIndex] = fa1;

                                    // Push to the vector
                                    int fa2i = this.Faces.Count;
                                    this.Faces.Add(fa2);

                                    int fa3i = this.Faces.Count;
                                    this.Faces.Add(fa3);

                                    // Update connection info
                                    UpdateFaceConnection(faceIndex, 2, fa2i);
                                    UpdateFaceConnection(faceIndex, 1, fa3i);
                                    UpdateFaceConnection(fa2i, 1, a1i);
                                    UpdateFaceConnection(fa3i, 1, a0i);

                                    // Add to queue
                                    nextSubQueue.Add(fa2i);
                                    nextSubQueue.Add(fa3i);
                                }
                            }

                            // GetMidVertex(start, end, t) returns start*t + end*(1 - t). ThirdTwo
                            // therefore gives the point one third of the way from edgeStart and
                            // ThirdOne the point two thirds of the way, appended in the order of
                            // v0final and v1final. With start (0,0,0) and end (3,0,0), the points
                            // are (1,0,0) and then (2,0,0).
                            Vertices.Add(GetMidVertex(edgeStart, edgeEnd, ThirdTwo));
                            Vertices.Add(GetMidVertex(edgeStart, edgeEnd, ThirdOne));

                            // Color and normal entries are appended in the same order, so every
                            // non-empty attribute list stays as long as Vertices.
                            if (this.Colors != null && this.Colors.Count != 0)
                            {
                                Colors.Add(GetMidColor(edgeStart, edgeEnd, ThirdTwo));
                                Colors.Add(GetMidColor(edgeStart, edgeEnd, ThirdOne));
                            }

                            if (this.Normals != null && this.Normals.Count != 0)
                            {
                                Normals.Add(GetMidNormal(edgeStart, edgeEnd, ThirdTwo));
                                Normals.Add(GetMidNormal(edgeStart, edgeEnd, ThirdOne));
                            }

                            // Both new vertices are reported together with the parent's original
                            // corners.
                            if (AfterAddingVertex != null)
                            {
                                AfterAddingVertex(this, v0i, v1i, v2i, v0final);
                                AfterAddingVertex(this, v0i, v1i, v2i, v1final);
                            }

                            // Only the two appended faces are flagged; the parent's flag keeps its
                            // previous value.
                            faceSubChecked.Add(true);
                            faceSubChecked.Add(true);
                        }
                        else
                        {
                            // Add vertex at face's mid point
                            Vector3 midPoint = this.GetMidVertex(face.V0, face.V1, face.V2);
                            int vertIndex = this.Vertices.Count;
                            this.Vertices.Add(midPoint);
                            if (this.Colors != null && this.Colors.Count != 0)
                            {
                                this.Colors.Add(this.GetMidColor(face.V0, face.V1, face.V2));
                            }
                            if (this.Normals != null && this.Normals.Count != 0)
                            {
                                Normals.Add(this.GetMidNormal(face.V0, face.V1, face.V2));
                            }

                            if (AfterAddingVertex != null)
                            {
                                AfterAddingVertex(this, v0i, v1i, v2i, vertIndex);
                            }

                            // Create new face
                            Face f0 = new Face(vertIndex, v0i, v1i);
                            Face f1 = new Face(vertIndex, v1i, v2i);
                            Face f2 = new Face(vertIndex, v2i, v0i);

                            // Update current face
                            this.Faces[faceIndex] = f0;

                            // Push to the vector
                            int newFaceIndex1 = this.Faces.Count;
                            this.Faces.Add(f1);

                            int newFaceIndex2 = this.Faces.Count;
                            this.Faces.Add(f2);

                            // Update connection info
                            UpdateFaceConnection(faceIndex, 0, newFaceIndex2);
                            UpdateFaceConnection(faceIndex, 1, a0i);
                            UpdateFaceConnection(faceIndex, 2, newFaceIndex1);
                            UpdateFaceConnection(newFaceIndex1, 0, faceIndex);
                            UpdateFaceConnection(newFaceIndex1, 1, a1i);
                            UpdateFaceConnection(newFaceIndex1, 2, newFaceIndex2);
                            UpdateFaceConnection(newFaceIndex2, 0, newFaceIndex1);
                            UpdateFaceConnection(newFaceIndex2, 1, a2i);
                            UpdateFaceConnection(newFaceIndex2, 2, faceIndex);

                            // Add to queue
                            nextSubQueue.Add(faceIndex);
                            nextSubQueue.Add(newFaceIndex1);
                            nextSubQueue.Add(newFaceIndex2);

                            faceSubChecked[faceIndex] = true;
                            faceSubChecked.Add(true);
                            faceSubChecked.Add(true);
                        }
                    }
                }

                // A pass that split nothing ends the loop before the flip step.
                if (!isExisted)
                {
                    break;
                }

                // 2. Restore mesh prefect-manifoldness
                foreach (int i in nextSubQueue)
                {
                    // For each flagged face from this pass, the code looks across its slot-1 edge.
                    // If the face there is also flagged, the shared edge is replaced by one
                    // joining the two faces' slot-0 vertices, which are the centroids after a
                    // centroid split.
                    if (faceSubChecked[i])
                    {
                        Face face = Faces[i];
                        int a = face.A1;

                        // A boundary edge or an unflagged neighbor leaves the edge as it is, and
                        // the face is unflagged so it is not reconsidered.
                        if (a < 0 || !faceSubChecked[a])
                        {
                            faceSubChecked[i] = false;
                            continue;
                        }

                        Face neighbor = Faces[a];

                        // With face = (m, x, y) and neighbor = (n, y, x) across edge x-y, the
                        // faces become (x, n, m) and (y, m, n). The edge x-y is replaced by m-n,
                        // and both faces keep their winding. tmp5 to tmp8 save the outer neighbors
                        // so they can be reattached to the slots that now hold those edges.
                        int tmp1 = neighbor.V0;
                        int tmp2 = face.V0;
                        int tmp3 = face.V1;
                        int tmp4 = face.V2;
                        int tmp5 = face.A0;
                        int tmp6 = face.A2;
                        int tmp7 = neighbor.A0;
                        int tmp8 = neighbor.A2;
                        face.V0 = tmp3;
                        face.V1 = tmp1;
                        face.V2 = tmp2;
                        neighbor.V0 = tmp4;
                        neighbor.V1 = tmp2;
                        neighbor.V2 = tmp1;

                        // Both rewritten faces are stored before relinking, because
                        // UpdateFaceConnection reads the target from the list and checks that it
                        // holds the shared edge.
                        Faces[i] = face;
                        Faces[a] = neighbor;

                        // 1. Face 1
                        UpdateFaceConnection(i, 0, tmp8);
                        // Slots of (x, n, m): x-n was the neighbor's slot-2 edge (tmp8), n-m is
                        // the new edge, and m-x was the face's slot-0 edge (tmp5).
                        UpdateFaceConnection(i, 1, a);
                        UpdateFaceConnection(i, 2, tmp5);

                        // 2. Face 2
                        UpdateFaceConnection(a, 0, tmp6);
                        // Slots of (y, m, n): y-m was the face's slot-2 edge (tmp6), m-n is the
                        // new edge, and n-y was the neighbor's slot-0 edge (tmp7).
                        UpdateFaceConnection(a, 1, i);
                        UpdateFaceConnection(a, 2, tmp7);

                        // Both faces are unflagged, so neither is flipped again when the loop
                        // reaches the other.
                        faceSubChecked[i] = false;
                        faceSubChecked[a] = false;
                    }
                }

                // The lists are swapped: faces produced in this pass become the next queue, and
                // the emptied list is reused for collecting.
                subQueue.Clear();
                List<int> temp = subQueue;
                subQueue = nextSubQueue;
                nextSubQueue = temp;
                // Progress output giving the number of faces split in this pass.
                Console.WriteLine("Candidate : {0}", candidate);
                count++;
            }
        }

        /// <summary>
        /// Finds the face across the directed edge A-&gt;B of face faceIndex. A match is another
        /// face using A in which the vertex in the slot before A is B, meaning that face runs the
        /// edge as B-&gt;A. For face (0,1,2) and edge 0-&gt;1, face (1,0,3) has 0 in slot 1 and 1
        /// in slot 0, so it matches. A neighbor wound the opposite way never matches, and the
        /// result is the first match in the table's order or -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetMateFace(int faceIndex, List<List<int>> vertexSharingFaces, int vertexA, int vertexB)
        {
            // Only faces touching A are searched, since any face sharing edge A-B must contain A.
            List<int> candidateFaces = vertexSharingFaces[vertexA];

            for (int i = 0; i < candidateFaces.Count; i++)
            {
                int faceOther = candidateFaces[i];
                if (faceIndex == faceOther)
                {
                    continue;
                }
                Face face = Faces[faceOther];

                int vertexASeq = face.GetVertexPosition(vertexA);
                int vertexBCandidate = face.GetVertex(Clamp3(vertexASeq - 1));    // AB, B is behind A.

                if (vertexB == vertexBCandidate)
                {
                    return faceOther;
                }
            }
            return -1;
        }

        /// <summary>
        /// Centroid of three vertices: their sum times one third.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Vector3 GetMidVertex(int v0i, int v1i, int v2i)
        {
            Vector3 v0 = Vertices[v0i];
            Vector3 v1 = Vertices[v1i];
            Vector3 v2 = Vertices[v2i];

            return (v0 + v1 + v2) * ThirdOne;
        }

        /// <summary>
        /// Color at the centroid, averaged the same way; Colors must cover all three indices.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Vector3 GetMidColor(int v0i, int v1i, int v2i)
        {
            Vector3 v0 = Colors[v0i];
            Vector3 v1 = Colors[v1i];
            Vector3 v2 = Colors[v2i];

            return (v0 + v1 + v2) * ThirdOne;
        }

        /// <summary>
        /// The averaged normal is brought back to unit length, and a result with any NaN component
        /// is replaced by the zero vector.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Vector3 GetMidNormal(int v0i, int v1i, int v2i)
        {
            Vector3 v0 = Normals[v0i];
            Vector3 v1 = Normals[v1i];
            Vector3 v2 = Normals[v2i];

            Vector3 result = ((v0 + v1 + v2) * ThirdOne).Normalized;
            if (double.IsNaN(result.X) || double.IsNaN(result.Y) || double.IsNaN(result.Z))
            {
                return Vector3.Zero;
            }
            else
            {
                return result;
            }
        }

        /// <summary>
        /// Linear blend: amount of the first vertex plus (1 - amount) of the second, so amount 1
        /// returns the first and 0 the second.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Vector3 GetMidVertex(int v0i, int v1i, double amount)
        {
            Vector3 v0 = Vertices[v0i];
            Vector3 v1 = Vertices[v1i];

            return (v0 * amount) + (v1 * (1.0 - amount));
        }

        /// <summary>
        /// Color blend with the same weights as the vertex blend.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Vector3 GetMidColor(int v0i, int v1i, double amount)
        {
            Vector3 v0 = Colors[v0i];
            Vector3 v1 = Colors[v1i];

            return (v0 * amount) + (v1 * (1.0 - amount));
        }

        /// <summary>
        /// Normal blend with the same weights, renormalized, with a NaN result replaced by the zero
        /// vector.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Vector3 GetMidNormal(int v0i, int v1i, double amount)
        {
            Vector3 v0 = Normals[v0i];
            Vector3 v1 = Normals[v1i];

            Vector3 result = ((v0 * amount) + (v1 * (1.0 - amount))).Normalized;
            if (double.IsNaN(result.X) || double.IsNaN(result.Y) || double.IsNaN(result.Z))
            {
                return Vector3.Zero;
            }
            else
            {
                return result;
            }
        }

        /// <summary>
        /// Sets slot adjacentIndex of the source face to the target. When the target is not
        /// negative, it also sets the target's matching slot back to the source. The shared edge
        /// runs the other way in the target, so that slot is the one starting at the source edge's
        /// end vertex; the method throws if the target lacks either edge vertex.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void UpdateFaceConnection(int sourceFaceIndex, int adjacentIndex, int targetFaceIndex)
        {
            Face sourceFace = Faces[sourceFaceIndex];
            sourceFace.SetAdjacent(adjacentIndex, targetFaceIndex);
            Faces[sourceFaceIndex] = sourceFace;

            // A negative target marks a boundary edge, and only the source side is written.
            if (targetFaceIndex >= 0)
            {
                Face targetFace = Faces[targetFaceIndex];
                int v0v = sourceFace.GetVertex(adjacentIndex);
                // Index of the next slot, wrapping from 2 to 0.
                int v1v = sourceFace.GetVertex(adjacentIndex + 1 < 3 ? adjacentIndex + 1 : 0);

                if (!targetFace.ContainsVertexIndex(v0v) || !targetFace.ContainsVertexIndex(v1v))
                {
                    throw new Exception();
                }

                // Example: source (m, a, b) with adjacentIndex 1 has edge a->b. A target (c, b, a)
                // has V1 == b, so its A1, covering edge b->a, is set to the source.
                if (targetFace.V0 == v1v)
                {
                    targetFace.A0 = sourceFaceIndex;
                }
                else if (targetFace.V1 == v1v)
                {
                    targetFace.A1 = sourceFaceIndex;
                }
                else if (targetFace.V2 == v1v)
                {
                    targetFace.A2 = sourceFaceIndex;
                }
                else
                {
                    throw new Exception();
                }

                Faces[targetFaceIndex] = targetFace;
            }
        }

        /// <summary>
        /// Wraps a slot offset in -1..5 into 0..2; -1 becomes 2 and 3 becomes 0.
        /// </summary>
        private int Clamp3(int index)
        {
            if (index < 0)
            {
                return index + 3;
            }
            else if (index > 2)
            {
                return index - 3;
            }
            return index;
        }

        /// <summary>
        /// Deletes every vertex whose normal has a NaN component or a length below 0.5, and returns
        /// how many were removed. This includes the zero normals that ReCalculateNormal gives
        /// vertices with no usable face. Normals must have exactly one entry per vertex.
        /// </summary>
        public int RemoveInvalidVertices()
        {
            if (Vertices.Count != Normals.Count)
            {
                throw new Exception("Need normals for removing invalid vertices.");
            }

            int removeCount = 0;
            // Walks from the last index down, so each removal only shifts vertices that have
            // already been checked.
            for (int vi = this.Vertices.Count - 1; vi >= 0; vi--)
            {
                Vector3 n = this.Normals[vi];
                if (double.IsNaN(n.X) || double.IsNaN(n.Y) || double.IsNaN(n.Z) || n.Length < 0.5)
                {
                    this.RemoveVertex(vi);
                    removeCount++;
                }
            }
            return removeCount;
        }

        /// <summary>
        /// Removes the vertex's position and any normal or color at that index, drops every face
        /// that uses it, and lowers by one each face index above it. Removing vertex 2 from faces
        /// (0,1,2) and (1,3,4) deletes the first face and turns the second into (1,2,3). Neighbor
        /// slots of the remaining faces are left unchanged.
        /// </summary>
        public void RemoveVertex(int index)
        {
            if (index < Vertices.Count)
            {
                Vertices.RemoveAt(index);
            }
            if (index < Normals.Count)
            {
                Normals.RemoveAt(index);
            }
            if (index < Colors.Count)
            {
                Colors.RemoveAt(index);
            }

            // Faces are walked backwards so that RemoveAt does not skip the face that moves into a
            // removed position.
            for (int fi = this.Faces.Count - 1; fi >= 0; fi--)
            {
                Face face = this.Faces[fi];

                if (face.ContainsVertexIndex(index))
                {
                    Faces.RemoveAt(fi);
                }
                else
                {
                    if (face.V0 > index) face.V0 = face.V0 - 1;
                    if (face.V1 > index) face.V1 = face.V1 - 1;
                    if (face.V2 > index) face.V2 = face.V2 - 1;
                    Faces[fi] = face;
                }
            }
        }
    }
}
