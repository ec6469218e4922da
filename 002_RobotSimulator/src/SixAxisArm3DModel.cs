/*
 * Turns STL files into per-part triangle buffers for drawing a robot arm and stores its joint
 * geometry. LoadPart reads one file through ReadSTL and expands every facet into nine vertex
 * coordinates and nine normal coordinates in a BufferObject. When IsCreateIndexVertexArray is set,
 * it also feeds each corner into a shared, deduplicated vertex list with a matching index list,
 * which Vertices and Indices hand out and then empty. AssemblyInfo holds per-part axes and joint
 * centers and derives each part's offset from the previous joint.
 */
using System;
using System.Collections.Generic;


namespace RobotSimulator
{
    /// <summary>
    /// One STL triangle: a normal and three corners, each an x, y, z array, plus a color that
    /// counts only when colorValid is set.
    /// </summary>
    class Facet
    {
        public float[] normal = new float[3];
        public float[] vertex1 = new float[3];
        public float[] vertex2 = new float[3];
        public float[] vertex3 = new float[3];

        public float[] color = new float[3];
        public bool colorValid = false;
    }

    class AssemblyInfo
    {
        /// <summary>
        /// Per-part three-component vectors, allocated once in the constructor and never replaced,
        /// so arrays returned by the getters stay live.
        /// </summary>
        private double[][] partAxis;
        private double[][] partJointCenter;
        private double[][] partRelativeShift;

        public AssemblyInfo(int numOfPart)
        {
            partAxis = new double[numOfPart][];
            partJointCenter = new double[numOfPart][];
            partRelativeShift = new double[numOfPart][];
            for (int a = 0; a < numOfPart; a++)
            {
                partAxis[a] = new double[3];
                partJointCenter[a] = new double[3];
                partRelativeShift[a] = new double[3];
            }
        }

        public double[][] PartAxis
        {
            get { return partAxis; }
            // Copies values into the existing arrays instead of swapping them; value needs at
            // least one row per part with three entries each, or the indexing throws.
            set
            {
                for (int a = 0; a < partAxis.Length; a++)
                {
                    for (int b = 0; b < partAxis[0].Length; b++)
                    {
                        partAxis[a][b] = value[a][b];
                    }
                }
            }
        }

        public double[][] PartJointCenter
        {
            get { return partJointCenter; }
            set
            {
                for (int a = 0; a < partJointCenter.Length; a++)
                {
                    for (int b = 0; b < partJointCenter[0].Length; b++)
                    {
                        partJointCenter[a][b] = value[a][b];
                    }
                }
            }
        }

        public double[][] PartRelativeShift
        {
            get { return partRelativeShift; }
        }

        /// <summary>
        /// Turns absolute joint centers into offsets: part 0 keeps its own center and each later
        /// part gets its center minus the previous one. Example: centers (0,0,10), (0,0,30),
        /// (5,0,30) give shifts (0,0,10), (0,0,20), (5,0,0).
        /// </summary>
        public void AbsoluteToRelative()
        {
            for (int a = 0; a < 3; a++)
                partRelativeShift[0][a] = partJointCenter[0][a];
            for(int a = 0; a < partRelativeShift.Length - 1; a++)
            {
                for(int b = 0; b < 3; b++)
                    partRelativeShift[a + 1][b] = partJointCenter[a + 1][b] - partJointCenter[a][b];
            }
        }
    }

    class BufferObject
    {
        public double[] vertexArray;
        public double[] normalArray;
        public int triangles;
        public System.Drawing.Color color;

        public BufferObject(int size)
        {
            // Each triangle takes nine doubles in each array, three corners of x, y, z, so 100
            // facets need 900 entries.
            vertexArray = new double[size*9];
            normalArray = new double[size*9];
            triangles = size;
            color = System.Drawing.Color.White; 
        }
    }

    class SixAxisArm3DModel
    {
        private BufferObject[] bufferObject;
        
        public BufferObject[] BufferObject
        {
            get { return bufferObject; }
        }

        private List<OpenTK.Vector3> vertices = new List<OpenTK.Vector3>();
        private List<int> indices = new List<int>();
        public List<OpenTK.Vector3> Vertices()
        {
            // Returns a copy of the collected vertices and empties the list, so a second call
            // returns nothing new. The indices point into this list, so take Indices as well
            // before loading more parts.
            List<OpenTK.Vector3> tmp = new List<OpenTK.Vector3>(vertices);
            vertices.Clear();
            return tmp;
        }
        
        public List<int> Indices()
        {
            List<int> tmp = new List<int>(indices);
            indices.Clear();
            return tmp;
        }
        public bool IsCreateIndexVertexArray = false;


        public AssemblyInfo assemblyInfo;
        public SixDOFsControl sixDOFsControl = new SixDOFsControl();
        public double[] theta;
        public OPERATION_MODE operationMode;

        public int hit;

        public SixAxisArm3DModel(int numOfParts)
        {
            bufferObject = new BufferObject[numOfParts];
            assemblyInfo = new AssemblyInfo(numOfParts);
            theta = new double[numOfParts];
            hit = -1;
        }
        
        public bool LoadPart(string path, int indexOfParts)
        {
            // Returns false only for an index outside 0 to parts-1; otherwise that part's buffer
            // is replaced with the file's facets.
            if (indexOfParts < 0 || indexOfParts >= bufferObject.Length)
                return false;
            int facetNum;
            Facet[] StlFacets = ReadSTL.LoadSTL(path, out facetNum);
            bufferObject[indexOfParts] = new BufferObject(facetNum);

            for (int a = 0; a < facetNum; a++)
            {
                // Facet a fills slots a*9 to a*9+8, so facet 2 writes vertexArray[18] through
                // vertexArray[26].
                bufferObject[indexOfParts].vertexArray[a * 9 + 0] = StlFacets[a].vertex1[0];
                bufferObject[indexOfParts].vertexArray[a * 9 + 1] = StlFacets[a].vertex1[1];
                bufferObject[indexOfParts].vertexArray[a * 9 + 2] = StlFacets[a].vertex1[2];
                if(IsCreateIndexVertexArray)
                    CreateVertexIndexArray(new OpenTK.Vector3(StlFacets[a].vertex1[0], StlFacets[a].vertex1[1], StlFacets[a].vertex1[2]));

                bufferObject[indexOfParts].vertexArray[a * 9 + 3] = StlFacets[a].vertex2[0];
                bufferObject[indexOfParts].vertexArray[a * 9 + 4] = StlFacets[a].vertex2[1];
                bufferObject[indexOfParts].vertexArray[a * 9 + 5] = StlFacets[a].vertex2[2];
                 if(IsCreateIndexVertexArray)
                    CreateVertexIndexArray(new OpenTK.Vector3(StlFacets[a].vertex2[0], StlFacets[a].vertex2[1], StlFacets[a].vertex2[2]));

                bufferObject[indexOfParts].vertexArray[a * 9 + 6] = StlFacets[a].vertex3[0];
                bufferObject[indexOfParts].vertexArray[a * 9 + 7] = StlFacets[a].vertex3[1];
                bufferObject[indexOfParts].vertexArray[a * 9 + 8] = StlFacets[a].vertex3[2];
                 if(IsCreateIndexVertexArray)
                    CreateVertexIndexArray(new OpenTK.Vector3(StlFacets[a].vertex3[0], StlFacets[a].vertex3[1], StlFacets[a].vertex3[2]));

                // The facet normal is written once per corner so normals line up one to one with
                // vertices, giving every corner of a triangle the same normal.
                bufferObject[indexOfParts].normalArray[a * 9 + 0] = StlFacets[a].normal[0];
                bufferObject[indexOfParts].normalArray[a * 9 + 1] = StlFacets[a].normal[1];
                bufferObject[indexOfParts].normalArray[a * 9 + 2] = StlFacets[a].normal[2];

                bufferObject[indexOfParts].normalArray[a * 9 + 3] = StlFacets[a].normal[0];
                bufferObject[indexOfParts].normalArray[a * 9 + 4] = StlFacets[a].normal[1];
                bufferObject[indexOfParts].normalArray[a * 9 + 5] = StlFacets[a].normal[2];

                bufferObject[indexOfParts].normalArray[a * 9 + 6] = StlFacets[a].normal[0];
                bufferObject[indexOfParts].normalArray[a * 9 + 7] = StlFacets[a].normal[1];
                bufferObject[indexOfParts].normalArray[a * 9 + 8] = StlFacets[a].normal[2];
            }
            return true;
        }
         
        /// <summary>
        /// A linear search with exact Equals lets a vertex already seen reuse its index; a new
        /// vertex is appended. Example: triangles (A,B,C) then (B,A,D) give vertices A,B,C,D and
        /// indices 0,1,2,1,0,3. The lists persist across LoadPart calls until they are taken.
        /// </summary>
        private void CreateVertexIndexArray(OpenTK.Vector3 vertex)
        {
            int index;
            for (int a = 0; a < vertices.Count; a++)
            {
                if(vertices[a].Equals(vertex))
                {
                    indices.Add(a);
                    return;
                }
            }
            index = vertices.Count;
            vertices.Add(vertex);
            indices.Add(index);
        }
    }
}
