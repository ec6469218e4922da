using BulletSharp;
using OpenTK;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RobotSimulator
{
    /// <summary>
    /// This class is used for storing some parameters used for rendering, and collision detection.
    /// </summary>
    internal class ArmConfigure
    {
        //Storing the transforms of parts with respect to the base coordinate,
        //but the scale adjustment can be made if IsScaleAdjusted is true.
        private Matrix4[] abPartTransform;

        //Storing the transform of parts relative to its base parts.
        private Matrix4[] relPartTransform;

        //Store the transform made by mouse
        private Matrix4 mouseTransform = new Matrix4();

        //Store meshes, currently I use GImpactMesh rather than convex hull,
        //The reason that I do not use convex hull is I didn't have any idea about
        //why the collision between convex hull is triggered without reason.
        private Dictionary<int, int> indexLookUp = new Dictionary<int, int>();
        /// <summary>
        /// Records for each part index whether its shape sits in gImpactMeshShapes or
        /// convexHullShapes; indexLookUp gives the position in that list, so both maps must be
        /// filled together.
        /// </summary>
        private Dictionary<int, PART_SHAPE> shapeLookUp = new Dictionary<int, PART_SHAPE>();
        private List<GImpactMeshShape> gImpactMeshShapes = new List<GImpactMeshShape>();
        private List<ConvexHullShape> convexHullShapes = new List<ConvexHullShape>();
        /// <summary>
        /// Kept alive alongside each GImpactMeshShape because the shape is built on this vertex
        /// array and is rebuilt from it on rescaling; entry i matches gImpactMeshShapes[i].
        /// </summary>
        private List<TriangleIndexVertexArray> triangleIndexVertex = new List<TriangleIndexVertexArray>();

        //Store the number of parts the loaded .ply file has
        private int numOfPart_ = 0;


        /// <summary>
        /// Both transform arrays start as identity, so a part with no relative transform set sits
        /// at the base frame.
        /// </summary>
        public ArmConfigure(int numOfPart)
        {
            abPartTransform = new Matrix4[numOfPart];//ply num+1(model)
            relPartTransform = new Matrix4[numOfPart];

            for (int i = 0; i < numOfPart; i++)
            {
                abPartTransform[i] = Matrix4.Identity;
                relPartTransform[i] = Matrix4.Identity;
            }
            mouseTransform = Matrix4.Identity;
            numOfPart_ = numOfPart;
        }

        /// <summary>
        /// Read only property
        /// </summary>
        public int NumOfPart
        {
            get { return numOfPart_; }
        }

        /// <summary>
        /// Get the shape type of the specefied part
        /// </summary>
        /// <param name="numOfPart"></param>
        /// <returns></returns>
        public PART_SHAPE ShapeLookUp(int numOfPart) { return shapeLookUp[numOfPart]; }

        /// <summary>
        /// Create a bullet physics engine supported object GImpactMeshshape for collision detection
        /// </summary>
        /// <param name="indexOfPart">Index of the current part that ready for loading the gimpactModel</param>
        /// <param name="vertices">vertices[n] = first vertex of triangle(facets) n
        ///                        vertices[n + 1] = second vertex of triangle(facets) n
        ///                        vertices[n + 2] = third vertex of triangle(facets) n</param>
        /// <param name="indices">indices[n] = first index of triangle(facets) n
        ///                       indices[n + 1] = second index of triangle(facets) n
        ///                       indices[n + 2] = third index of triangle(facets) n</param>
        public void InitGImpactShape(int indexOfPart, List<Vector3> vertices, List<int> indices)
        {
            // The vertex array is stored before the shape is built so ReCreateGImpactShape can
            // build a fresh shape from the same mesh data.
            triangleIndexVertex.Add(new TriangleIndexVertexArray(indices, OpenTKToBullet(vertices)));
            //There is a bug for creating GImpactMeshShape that the TriangleIndexVertexArray must be C
            GImpactMeshShape gImpactMeshShape = new GImpactMeshShape(triangleIndexVertex.Last());
            // The bounds must be refreshed after construction or collision queries can use a stale
            // bounding box.
            gImpactMeshShape.UpdateBound();
            gImpactMeshShapes.Add(gImpactMeshShape);
            // Adding an index that is already registered throws, so each part can be initialised
            // only once, as either a mesh or a convex hull.
            indexLookUp.Add(indexOfPart, gImpactMeshShapes.Count - 1);
            shapeLookUp.Add(indexOfPart, PART_SHAPE.GIMPACTMESH);
        }

        /// <summary>
        /// Builds a new shape at the part's slot rather than rescaling the old one; the old shape
        /// is not disposed here.
        /// </summary>
        public void ReCreateGImpactShape(int indexOfPart, Vector3 scale)
        {
            gImpactMeshShapes[indexLookUp[indexOfPart]] = new GImpactMeshShape(triangleIndexVertex[indexLookUp[indexOfPart]]);
            // UpdateBound follows the scaling because the bounds depend on LocalScaling.
            gImpactMeshShapes[indexLookUp[indexOfPart]].LocalScaling = Pick.OpenTKToBullet(scale);
            gImpactMeshShapes[indexLookUp[indexOfPart]].UpdateBound();
        }

        public void InitConvexHullShape(int indexOfPart, Vector3[] vertices)
        {
            convexHullShapes.Add(new ConvexHullShape(OpenTKToBullet(vertices)));
            // The index goes into convexHullShapes, which is separate from the mesh list, so the
            // same number can mean different shapes depending on shapeLookUp.
            indexLookUp.Add(indexOfPart, convexHullShapes.Count - 1);
            shapeLookUp.Add(indexOfPart, PART_SHAPE.CONVEXHULL);
        }

        /// <summary>
        /// Get the GImpactshape if existing
        /// </summary>
        /// <param name="indexOfPart"></param>
        /// <returns></returns>
        public GImpactMeshShape GetGImpactShape(int indexOfPart)
        {
            // Returns null rather than throwing when the part holds a convex hull; an unregistered
            // index still throws from the dictionary.
            if(shapeLookUp[indexOfPart] == PART_SHAPE.GIMPACTMESH)
            return gImpactMeshShapes[indexLookUp[indexOfPart]];
            else return null;
        }

        public ConvexHullShape GetConveHullShape(int indexOfPart)
        {
            if (shapeLookUp[indexOfPart] == PART_SHAPE.CONVEXHULL)
                return convexHullShapes[indexLookUp[indexOfPart]];
            else return null;
        }
        /// <summary>
        /// Dispose the specified GImpactShape
        /// </summary>
        /// <param name="indexOfPart"></param>
        public void DisposeGImpactShape(int indexOfPart)
        {
            if(shapeLookUp[indexOfPart] == PART_SHAPE.GIMPACTMESH)
            gImpactMeshShapes[indexLookUp[indexOfPart]].Dispose();
        }

        /// <summary>
        /// Get the transform of specified part with respect to base frame
        /// </summary>
        /// <param name="index">Index of index of part</param>
        /// <param name="scale">The scale vector of the part (if isExtractScale == false, scale = one)</param>
        /// <param name="transform">The transform matrix extracted the scale</param>
        /// <param name="isExtractScale">true ,extract the scale, false, will not</param>
        public void GetAbPartTransform(int index, ref Vector3 scale, ref Matrix4 transform, bool isExtractScale)
        {
            scale = Vector3.One;
            transform = Matrix4.Identity;
            // An index at or past the part count returns scale one and identity instead of
            // throwing.
            if (index < numOfPart_)
            {
                if (isExtractScale)
                {
                    scale = abPartTransform[index].ExtractScale();
                    // Right-multiplying by the inverse scale removes it. For example, a uniform
                    // scale of 2 yields scale (2,2,2), and the result keeps only rotation and
                    // translation.
                    transform = abPartTransform[index] * Matrix4.Invert(Matrix4.CreateScale(scale));
                }
                else
                {
                    transform = abPartTransform[index];
                }
            }
        }

        /// <summary>
        /// Set the transform of the specified part with respect to the preceded part.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="transform"></param>
        public void SetRelPartTransform(int index, Matrix4 transform)
        {
            relPartTransform[index] = transform;
            // Only this part's absolute transform is refreshed; later parts keep their old
            // absolute values until they are set too.
            RelToAb(index);
        }

        /// <summary>
        /// Set the transfomr made by mouse
        /// </summary>
        /// <param name="mouseT"></param>
        public void SetMouseTransform(Matrix4 mouseT)
        {
            mouseTransform = mouseT;
            for (int i = 0; i < numOfPart_; i++)
            {
                // Every part restarts from the mouse transform, so relative transforms set earlier
                // must be set again to be applied on top.
                abPartTransform[i] = mouseT;
            }
        }

        private void RelToAb(int index)//make transform from rel to abs
        {
            Matrix4 tempM = Matrix4.Identity;
            for (int i = 0; i < index + 1; i++)
            {//accumulate rel matrix
                // Each earlier relative transform is pre-multiplied, giving rel[index]*...*rel[0];
                // in OpenTK's row-vector convention this applies part 0's transform first.
                tempM = relPartTransform[i] * tempM;
            }
            // The chain is applied on top of the current absolute value, usually the mouse
            // transform, so calling this twice for one index applies the chain twice.
            abPartTransform[index] = tempM * abPartTransform[index];
        }

        public void Dispose()
        {
            for (int i = 0; i < gImpactMeshShapes.Count; i++)
            {
                gImpactMeshShapes[i].Dispose();
                // Dispose runs in index order with its vertex array because both lists grow
                // together in InitGImpactShape.
                triangleIndexVertex[i].Dispose();
            }
            for (int i = 0; i < convexHullShapes.Count; i++) convexHullShapes[i].Dispose();
            gImpactMeshShapes.Clear();
            triangleIndexVertex.Clear();
            convexHullShapes.Clear();
        }

        public static BulletSharp.Math.Vector3[] OpenTKToBullet(OpenTK.Vector3[] v)
        {
            BulletSharp.Math.Vector3[] result = new BulletSharp.Math.Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                // Copies x, y, z through the vector indexers into a new array, one element per
                // input vertex.
                for (int j = 0; j < 3; j++) result[i][j] = v[i][j];
            }
            return result;
        }

        public static List<BulletSharp.Math.Vector3> OpenTKToBullet(List<OpenTK.Vector3> v)
        {
            List<BulletSharp.Math.Vector3> result = new List<BulletSharp.Math.Vector3>();
            for (int i = 0; i < v.Count; i++) result.Add(new BulletSharp.Math.Vector3(v[i][0], v[i][1], v[i][2]));
            return result;
        }
    }

}
