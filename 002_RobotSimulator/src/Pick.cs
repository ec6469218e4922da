/*
 * Keeps a zero-gravity Bullet world in which each part of each robot arm is a massless kinematic
 * body, so a mouse ray can be tested against the arm meshes and traced back to an arm and part.
 * The constructor sizes the per-arm arrays. InitArm must then run for each arm before LoadModel
 * builds a part's shape through its ArmConfigure and registers the body under a running integer
 * key. SetPartTransform hands a new pose to the ArmConfigure and then moves or rebuilds the
 * matching body. RayTest maps the nearest hit body's key back through arrayLookUp, and the static
 * helpers copy vectors and matrices between OpenTK and BulletSharp types.
 */
using System;
using System.Collections.Generic;
using BulletSharp;
using BulletSharp.Math;

namespace RobotSimulator
{
    class Pick
    {
        private DiscreteDynamicsWorld world;
        /// <summary>
        /// Indexed [arm][part]; InitArm allocates each inner array and LoadModel fills its slots.
        /// </summary>
        private RigidBody[][] arms;
        public ArmConfigure[] armConfigures;

        /// <summary>
        /// Next key to hand out; each loaded part takes the current value as its body's UserIndex
        /// and the counter then rises, so keys follow load order: loading arm 0 parts 0 to 2 and
        /// then arm 1 part 0 gives keys 0, 1, 2, 3.
        /// </summary>
        private int objectArrayPointer = 0;
        /// <summary>
        /// Maps a body's UserIndex key back to its (arm, part) pair for RayTest; Dictionary.Add
        /// throws if the key is already present.
        /// </summary>
        private Dictionary<int, IntVector2> arrayLookUp = new Dictionary<int, IntVector2>();

        public Pick(int numOfArm)
        {
            // collision configuration contains default setup for memory, collision setup
            CollisionConfiguration collisionConf = new DefaultCollisionConfiguration();
            CollisionDispatcher dispatcher = new CollisionDispatcher(collisionConf);

            // axis sweep is another option
            DbvtBroadphase broadphase = new DbvtBroadphase();


            world = new DiscreteDynamicsWorld(dispatcher, broadphase, null, collisionConf);
            world.Gravity = new BulletSharp.Math.Vector3(0f, 0f, 0f);

            // Only the outer arrays are made here; each arm's ArmConfigure and part array stay
            // null until InitArm runs for that index.
            armConfigures = new ArmConfigure[numOfArm];
            arms = new RigidBody[numOfArm][];
        }

        public void InitArm(int index, int numOfPart)
        {
            armConfigures[index] = new ArmConfigure(numOfPart);
            arms[index] = new RigidBody[numOfPart];
        }

        /// <summary>
        /// Builds a convex hull shape from the vertices, wraps it in a zero-mass body at the
        /// identity pose and registers it under the next key; InitArm(index, ...) must have run
        /// first.
        /// </summary>
        public void LoadModel(int index, int indexOfPart, OpenTK.Vector3[] vertices)
        {
            armConfigures[index].InitConvexHullShape(indexOfPart, vertices);
            arms[index][indexOfPart] = LocalCreateRigidBody(0.0f, OpenTK.Matrix4.Identity, armConfigures[index].GetConveHullShape(indexOfPart));
            arms[index][indexOfPart].UserIndex = objectArrayPointer;
            // The kinematic flag plus DisableSimulation keeps the body where its motion state puts
            // it, so the solver never moves it, while it stays in the world for ray tests.
            arms[index][indexOfPart].CollisionFlags |= CollisionFlags.KinematicObject;
            arms[index][indexOfPart].ActivationState = ActivationState.DisableSimulation;
            arrayLookUp.Add(objectArrayPointer, new IntVector2(index, indexOfPart));
            objectArrayPointer++;
            
        }

        /// <summary>
        /// Same registration as the convex hull overload, but the shape is a GImpact mesh built
        /// from a vertex list and an index list into it.
        /// </summary>
        public void LoadModel(int index, int indexOfPart, List<OpenTK.Vector3> vertices, List<int> indices)
        {
            armConfigures[index].InitGImpactShape(indexOfPart, vertices, indices);
            arms[index][indexOfPart] = LocalCreateRigidBody(0.0f, OpenTK.Matrix4.Identity, armConfigures[index].GetGImpactShape(indexOfPart));
            arms[index][indexOfPart].UserIndex = objectArrayPointer;
            arms[index][indexOfPart].CollisionFlags |= CollisionFlags.KinematicObject;
            arms[index][indexOfPart].ActivationState = ActivationState.DisableSimulation;
            arrayLookUp.Add(objectArrayPointer, new IntVector2(index, indexOfPart));
            objectArrayPointer++;
        }

        public void SetMouseTransform(int index, OpenTK.Matrix4 transform)
        {
            armConfigures[index].SetMouseTransform(transform);
        }

        /// <summary>
        /// The relative transform is stored first so that the absolute pose read back below already
        /// reflects it.
        /// </summary>
        public void SetPartTransform(int index, int indexOfPart,  OpenTK.Matrix4 transform)
        {
            armConfigures[index].SetRelPartTransform(indexOfPart, transform);

            PART_SHAPE ps = armConfigures[index].ShapeLookUp(indexOfPart);

            // A convex hull body is only moved: its shape is kept and its motion state's world
            // transform is replaced with the absolute pose, and scale goes unused in this branch.
            if(ps == PART_SHAPE.CONVEXHULL)
            {
                OpenTK.Vector3 scale = new OpenTK.Vector3();
                OpenTK.Matrix4 absTransform = new OpenTK.Matrix4();
                armConfigures[index].GetAbPartTransform(indexOfPart, ref scale, ref absTransform, false);
                //For DefaultMotionState
                arms[index][indexOfPart].MotionState.WorldTransform = OpenTKToBullet(absTransform);
            }
            else if(ps == PART_SHAPE.GIMPACTMESH)
            {
                OpenTK.Vector3 scale = new OpenTK.Vector3();
                OpenTK.Matrix4 absTransform = new OpenTK.Matrix4();
                // For a GImpact mesh, the scale is baked into a rebuilt shape (the true flag
                // extracts it into scale), so the body is rebuilt rather than moved.
                armConfigures[index].GetAbPartTransform(indexOfPart, ref scale, ref absTransform, true);

                // The body leaves the world before its shape and motion state are disposed, so the
                // world never steps or ray-tests a body whose parts have been released. Its key
                // goes on to the new body.
                world.RemoveRigidBody(arms[index][indexOfPart]);
                int userIndex = arms[index][indexOfPart].UserIndex;

                // Shape, motion state and body are separate native Bullet objects, each disposed
                // in turn; the ArmConfigure's own GImpact data is then released and rebuilt at the
                // new scale.
                arms[index][indexOfPart].CollisionShape.Dispose();
                arms[index][indexOfPart].MotionState.Dispose();
                arms[index][indexOfPart].Dispose();

                armConfigures[index].DisposeGImpactShape(indexOfPart);
                armConfigures[index].ReCreateGImpactShape(indexOfPart, scale);

                // The new body is created directly at the absolute pose, so it needs no motion
                // state update, and LocalCreateRigidBody adds it to the world.
                arms[index][indexOfPart] = LocalCreateRigidBody(0.0f, absTransform, armConfigures[index].GetGImpactShape(indexOfPart));
                arms[index][indexOfPart].UserIndex = userIndex;
                arms[index][indexOfPart].CollisionFlags |= CollisionFlags.KinematicObject;
                arms[index][indexOfPart].ActivationState = ActivationState.DisableSimulation;
            }
        }

        public virtual void Update(float elapsedTime)
        {
            // Advances the world by elapsedTime, in seconds as Bullet takes it.
            world.StepSimulation(elapsedTime);  
        }

        /// <summary>
        /// Casts a segment from outOrigin to outEnd and returns the (arm, part) pair of the nearest
        /// body hit, or null on a miss. contactPoint is written before the hit check, so it holds a
        /// hit point only when the result is non-null.
        /// </summary>
        public IntVector2 RayTest(OpenTK.Vector3 outOrigin, OpenTK.Vector3 outEnd, ref OpenTK.Vector3 contactPoint)
        {
            BulletSharp.Math.Vector3 origin = OpenTKToBullet(outOrigin);
            BulletSharp.Math.Vector3 end = OpenTKToBullet(outEnd);
            ClosestRayResultCallback rayCallback = new ClosestRayResultCallback(ref origin, ref end);
            world.RayTest(origin, end, rayCallback);
            contactPoint = BulletToOpenTK(rayCallback.HitPointWorld);
            if (!(rayCallback.CollisionObject == null))
                return arrayLookUp[rayCallback.CollisionObject.UserIndex];
            else
                return null;
        }


        RigidBody LocalCreateRigidBody(float mass, OpenTK.Matrix4 startTransform, CollisionShape shape)
        {
            // Every caller here passes mass 0, so isDynamic is false, the inertia stays zero and
            // the body is static; it is added to the world before being returned.
            bool isDynamic = (mass != 0.0f);

            BulletSharp.Math.Vector3 localInertia = BulletSharp.Math.Vector3.Zero;
            if (isDynamic)
                shape.CalculateLocalInertia(mass,out localInertia);

            DefaultMotionState myMotionState = new DefaultMotionState(OpenTKToBullet(startTransform));



            RigidBodyConstructionInfo rbInfo = new RigidBodyConstructionInfo(mass, myMotionState, shape, localInertia);
            RigidBody body = new RigidBody(rbInfo);
            world.AddRigidBody(body);

            return body;
        }

        /// <summary>
        /// Disposes the ArmConfigures, the world and every part body, then resets the key counter.
        /// Each arm needs InitArm and each part a LoadModel first, because every entry is disposed
        /// without a null check.
        /// </summary>
        public void ExitPick()
        {
            for (int a = 0; a < armConfigures.Length; a++)
                armConfigures[a].Dispose();
            world.Dispose();
            for (int arm = 0; arm < arms.Length; arm++)
            {
                for (int part = 0; part < arms[arm].Length; part++)
                    arms[arm][part].Dispose();
            }
            objectArrayPointer = 0;
        }

        static public BulletSharp.Math.Vector3 OpenTKToBullet(OpenTK.Vector3 v)
        {
            // Copies x, y and z by index into the other library's vector type.
            BulletSharp.Math.Vector3 v1 = new BulletSharp.Math.Vector3(v[0], v[1], v[2]);
            return v1;
        }

        /// <summary>
        /// Copies the sixteen entries field for field, Mij to Mij, with no transpose;
        /// BulletToOpenTK below does the same in reverse.
        /// </summary>
        static public BulletSharp.Math.Matrix OpenTKToBullet(OpenTK.Matrix4 m)
        {
            return new BulletSharp.Math.Matrix()
            {
                M11 = m.M11,
                M12 = m.M12,
                M13 = m.M13,
                M14 = m.M14,
                M21 = m.M21,
                M22 = m.M22,
                M23 = m.M23,
                M24 = m.M24,
                M31 = m.M31,
                M32 = m.M32,
                M33 = m.M33,
                M34 = m.M34,
                M41 = m.M41,
                M42 = m.M42,
                M43 = m.M43,
                M44 = m.M44,
            };
        }

        static public OpenTK.Vector3 BulletToOpenTK(BulletSharp.Math.Vector3 v)
        {
            OpenTK.Vector3 v1 = new OpenTK.Vector3(v[0], v[1], v[2]);
            return v1;
        }

        static public OpenTK.Matrix4 BulletToOpenTK(BulletSharp.Math.Matrix m)
        {
            return new OpenTK.Matrix4()
            {
                M11 = m.M11,
                M12 = m.M12,
                M13 = m.M13,
                M14 = m.M14,
                M21 = m.M21,
                M22 = m.M22,
                M23 = m.M23,
                M24 = m.M24,
                M31 = m.M31,
                M32 = m.M32,
                M33 = m.M33,
                M34 = m.M34,
                M41 = m.M41,
                M42 = m.M42,
                M43 = m.M43,
                M44 = m.M44,
            };
        }

    }

}
