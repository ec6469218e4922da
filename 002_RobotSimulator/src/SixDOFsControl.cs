/*
 * Draws a manipulator of three axis arrows and a ring at a part's position, and turns mouse drags
 * on it into new joint angles for an arm. Click either picks an arrow by colour ID or starts a
 * trackball drag. Dragging then updates the end point or the current trackball vector. The next
 * DrawSixDOFsControl consumes that pending motion: it builds a target pose from the
 * forward-kinematics pose, runs inverse kinematics and stores the result through SetTheta.
 * SetDHParameters must run before SetTheta so forward kinematics has its table.
 */
using System;
using System.Diagnostics;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace RobotSimulator {
	class SixDOFsControl {
		/// <summary>
		/// Set by Click, Dragging and DraggingDone; read by the rotation block and by
		/// GetXYZClickPoint to choose the axis.
		/// </summary>
		public  SixDOFsState sixDOFsState;
		Arrow x, y, z;
		public  bool isShowing = false;
		/// <summary>
		/// The trackball uses only component 0, while GL.Scale uses the whole vector.
		/// </summary>
		public  Vector3d scale = Vector3d.One;
		/// <summary>
		/// Replaced by ForwardKinematics in SetTheta; entries 0-2 are the position that drags
		/// offset, and entries 3-5 are kept or replaced by a rotation vector.
		/// </summary>
		public  double[] pose = new double[6];
		public  double[] theta = new double[6];
		ArmKinematics armKinematics = new ArmKinematics();
		VirtualTrackBall virtualTrackBall = new VirtualTrackBall();
		Ring ring = new Ring();

		Matrix3d rotationMatrix = Matrix3d.Identity;
		/// <summary>
		/// Pa and Pc are trackball vectors at the last consumed point and at the cursor; startPoint
		/// and endPoint are points on the dragged axis.
		/// </summary>
		Vector3d Pa = new Vector3d(), Pc = new Vector3d(), startPoint = new Vector3d(), endPoint = new Vector3d(), axisOfRotation = new Vector3d();
		double theta_ = 0;
		Vector3d pos_ = new Vector3d();
		Matrix4d HTM = new Matrix4d();
		readonly double[] error = new double[6];
		int count = 0;
		/// <summary>
		/// Running total, in milliseconds, of time spent in InverseKinematics across all draws.
		/// </summary>
		double elapsedMs = 0;

		public SixDOFsControl() {
			// The four bytes are each arrow's pick colour; Click rebuilds an ID from a picked
			// pixel and compares it with the arrow's ID. They differ in red and green and are
			// opaque, since a framebuffer without alpha (OpenTK's GLControl on X11) reads 255.
			x = new Arrow(new byte[] { 254, 253, 0, 255 });
			y = new Arrow(new byte[] { 253, 253, 0, 255 });
			z = new Arrow(new byte[] { 253, 252, 0, 255 });

			x.vector = new Vector3d(1, 0, 0);
			y.vector = new Vector3d(0, 1, 0);
			z.vector = new Vector3d(0, 0, 1);
		}


		/// <summary>
		/// Calls SetDHTable once for index 2 with d[1] + d[2] folded in, then once per index from 3
		/// on; indices 0 and 1 get no call of their own.
		/// </summary>
		public void SetDHParameters(double[] thetaOffset, double[] d, double[] a, double[] alpha) {
			armKinematics.SetDHTable(thetaOffset[2], d[1] + d[2], a[2], alpha[2]);
			for(int i = 3; i < thetaOffset.Length; i++) {
				armKinematics.SetDHTable(thetaOffset[i], d[i], a[i], alpha[i]);
			}
		}


		/// <summary>
		/// theta must hold at most six values. ForwardKinematics receives the caller's array and
		/// replaces both pose and HTM.
		/// </summary>
		public void SetTheta(double[] theta) {
			for(int i = 0; i < theta.Length; i++)
				this.theta[i] = theta[i];
			HTM = armKinematics.ForwardKinematics(theta, out pose);
		}


		public void DrawSixDOFsControl(Matrix4d matrix, Matrix4d lookAtMatrix, Matrix4d partTransform) {
			// The part's position is the translation row of its transform.
			pos_ = new Vector3d(partTransform.Row3);

			Vector3d scale = matrix.ExtractScale();
			virtualTrackBall.SetOrigin(pos_);
			virtualTrackBall.SetScale(scale * this.scale[0]);
			// The transpose of the pure rotation is its inverse, so the trackball works in the
			// frame of matrix.
			virtualTrackBall.SetRotationMatrix(Matrix4d.Transpose(matrix.ClearScale().ClearTranslation()));

			Matrix4d inverseOriginMatrix = Matrix4d.Invert(matrix);
			// The part's transform relative to matrix; its Row3 is the baseline that the
			// translated transform is compared with.
			Matrix4d oldRelativeMatrix = partTransform * inverseOriginMatrix;
			GL.LoadIdentity();

			Matrix4d worldMatrix;
			Matrix4d scaleMatrix;
			Quaternion Q;
			Vector4d relative = new Vector4d();
			Vector3d linearJoint = new Vector3d();
			bool hasRotationChange = false;
			bool hasPositionChange = false;


			//////////////////////////
			/////ROT STURCTURE////////
			//////////////////////////
			if(sixDOFsState == SixDOFsState.Rotation_Click && (Pa - Pc).Length > 0.000001) {

				virtualTrackBall.GetRotationInfo(Pa, Pc,
												 out axisOfRotation,
												 out theta_); // get rotation info

				// Combines the transposed axis-angle matrix of the drag, with its angle doubled,
				// with the current end-effector rotation from HTM. The result goes through float
				// Matrix3 because Quaternion.FromMatrix takes that type.
				Q = Quaternion.FromMatrix(ToMatrix3(Matrix3d.Transpose(Matrix3d.CreateFromAxisAngle(axisOfRotation, 2 * theta_)))
										 * ToMatrix3(new Matrix3d(HTM))); // quaternion from this and original rotation matrix

				// Min keeps Acos inside its domain when rounding pushes W past 1.
				theta_ = Math.Acos(Math.Min(Q.W, 1.0)) * 2;
				if(Q.W > 1.0f) Q.W = 1.0f;
				if(!theta_.Equals(0.0)) {
					// Turns the quaternion into a rotation vector: the unit axis times the angle.
					// For example, 90° about z gives Q = (0, 0, 0.7071, 0.7071), so theta_ = π/2
					// and z = (π/2)·0.7071/sin(π/4) = π/2.
					axisOfRotation[0] = theta_ * Q.X / (Math.Sin(theta_ / 2));
					axisOfRotation[1] = theta_ * Q.Y / (Math.Sin(theta_ / 2));
					axisOfRotation[2] = theta_ * Q.Z / (Math.Sin(theta_ / 2));
				}

				// Only motion made after this frame is measured next time.
				Pa = Pc;
				hasRotationChange = true;
			}


			//////////////////////////
			/////Linear STURCTURE////////
			//////////////////////////
			if((endPoint - startPoint).Length > 0.000001) {

				linearJoint = endPoint - startPoint;

				Matrix4d tempRelative = partTransform * Matrix4d.CreateTranslation(linearJoint[0], linearJoint[1], linearJoint[2]);

				// Change in the part's translation, expressed relative to matrix, caused by moving
				// it along linearJoint.
				relative = (tempRelative * inverseOriginMatrix).Row3 - oldRelativeMatrix.Row3;
				hasPositionChange = true;

			}

			//////////////////////////
			/////CONTROLER ROT////////
			//////////////////////////
			worldMatrix = matrix
						  * Matrix4d.CreateTranslation(pos_[0], pos_[1], pos_[2])
						  * Matrix4d.CreateTranslation(linearJoint[0], linearJoint[1], linearJoint[2])
						  * lookAtMatrix;

			// The ring uses only the x scale of matrix and no drag offset, so it stays centred on
			// the part.
			scaleMatrix = Matrix4d.Scale(scale[0])
						  * Matrix4d.CreateTranslation(pos_[0], pos_[1], pos_[2])
						  * lookAtMatrix;



			if(hasPositionChange | hasRotationChange) {
				count++;
				double[] thetaToSend;
				// With no pending rotation the current orientation pose[3..5] is kept; the exact
				// zero test relies on the reset below.
				if(axisOfRotation.Equals(new Vector3d(0))) {
					thetaToSend = new double[] {
						pose[0] + relative[0], pose[1] + relative[1], pose[2] + relative[2], pose[3], pose[4], pose[5] };
				}
				else {
					thetaToSend = new double[] {
						pose[0] + relative[0], pose[1] + relative[1], pose[2] + relative[2],axisOfRotation[0],axisOfRotation[1],axisOfRotation[2] };
				}

				double[] sendBack = new double[6];
				Stopwatch timePerStep = new Stopwatch();
				timePerStep.Start();
				// Solves for joint angles that reach thetaToSend, starting from the current theta
				// and pose.
				armKinematics.InverseKinematics(out sendBack, thetaToSend, theta, pose);
				timePerStep.Stop();

				double elapsedTicks = timePerStep.ElapsedTicks;
				// Ticks over Frequency gives seconds; for example, 20000 ticks at 10,000,000 Hz
				// adds 2 ms.
				elapsedMs += (elapsedTicks / Stopwatch.Frequency) * 1000;

				// Refreshes pose and HTM, so the next draw builds on the new arm state.
				SetTheta(sendBack);

				// Consumes the pending translation and rotation so the next draw does not apply
				// them again.
				startPoint = endPoint;
				theta_ = 0;
				axisOfRotation = new Vector3d(0);
			}

			GL.PushMatrix();

			GL.LoadMatrix(ref scaleMatrix);
			GL.Scale(this.scale);
			GL.Color4(ring.color);
			GL.NormalPointer(NormalPointerType.Double, 0, ring.ringNormal);
			GL.VertexPointer(3, VertexPointerType.Double, 0, ring.ringVertices);
			// DrawArrays counts vertices, three per triangle.
			GL.DrawArrays(PrimitiveType.Triangles, 0, ring.numOfTri * 3);
			GL.PopMatrix();

			GL.PushMatrix();
			GL.LoadMatrix(ref worldMatrix);
			GL.Scale(this.scale);
			GL.Color4(z.color);

			GL.NormalPointer(NormalPointerType.Double, 0, z.arrowNormal);
			GL.VertexPointer(3, VertexPointerType.Double, 0, z.arrowVertices);
			GL.DrawArrays(PrimitiveType.Triangles, 0, z.numOfTri * 3);
			z.Transform(new Vector3d(0, 0, 1), matrix);


			GL.Color4(x.color);
			// Turns the arrow geometry 90° about y, so a +z arrow points along +x.
			GL.Rotate(90, new Vector3(0, 1, 0));
			GL.NormalPointer(NormalPointerType.Double, 0, x.arrowNormal);
			GL.VertexPointer(3, VertexPointerType.Double, 0, x.arrowVertices);
			GL.DrawArrays(PrimitiveType.Triangles, 0, x.numOfTri * 3);
			x.Transform(new Vector3d(1, 0, 0), matrix);


			GL.Color4(y.color);
			// The rotations stack: -90° about x turns +z into +y, and the earlier 90° about y
			// leaves +y unchanged.
			GL.Rotate(-90, new Vector3(1, 0, 0));
			GL.NormalPointer(NormalPointerType.Double, 0, y.arrowNormal);
			GL.VertexPointer(3, VertexPointerType.Double, 0, y.arrowVertices);
			GL.DrawArrays(PrimitiveType.Triangles, 0, y.numOfTri * 3);
			y.Transform(new Vector3d(0, 1, 0), matrix);

			GL.PopMatrix();
		}

		public void Click(byte[] pixel, Vector3d worldCursor) {


			// Packs the pixel little-endian as RGBA. Alpha 255 lands in the sign bit, so these IDs
			// are negative; an int shift never throws.
			int ID = pixel[0] + (pixel[1] << 8) + (pixel[2] << 16) + (pixel[3] << 24); //rgba


			if(ID == x.ID) {
				sixDOFsState = SixDOFsState.X_Click;
				startPoint = GetXYZClickPoint(worldCursor);
				// Start equals end, so no translation happens until the first drag moves the
				// cursor.
				endPoint = startPoint;
			}
			else if(ID == y.ID) {
				sixDOFsState = SixDOFsState.Y_Click;
				startPoint = GetXYZClickPoint(worldCursor);
				endPoint = startPoint;
			}
			else if(ID == z.ID) {
				sixDOFsState = SixDOFsState.Z_Click;
				startPoint = GetXYZClickPoint(worldCursor);
				endPoint = startPoint;
			}
			else {
				bool outside;
				// Any pixel that matches no arrow starts a trackball drag; a press outside the
				// ball clears the state.
				Pa = virtualTrackBall.GetVector(worldCursor, out outside);
				if(outside) sixDOFsState = SixDOFsState.NULL;
				else {
					sixDOFsState = SixDOFsState.Rotation_Click;
				}
				// Pc equal to Pa means no rotation until the cursor moves.
				Pc = Pa;
			}

		}

		public void Dragging(Vector3d worldCursor) {
			if(sixDOFsState == SixDOFsState.Rotation_Click) {
				bool outside;
				Pc = virtualTrackBall.GetVector(worldCursor, out outside);
				if(outside) {
					// Leaving the ball cancels the rotation; resetting Pc keeps the next draw from
					// rotating.
					Pc = Pa;
					sixDOFsState = SixDOFsState.NULL;
				}
			}
			else if(sixDOFsState == SixDOFsState.X_Click) {
				endPoint = GetXYZClickPoint(worldCursor);
			}
			else if(sixDOFsState == SixDOFsState.Y_Click) {
				endPoint = GetXYZClickPoint(worldCursor);
			}
			else if(sixDOFsState == SixDOFsState.Z_Click) {
				endPoint = GetXYZClickPoint(worldCursor);
			}

		}

		/// <summary>
		/// The translation block in DrawSixDOFsControl ignores the state, so motion dragged since
		/// the last draw is still applied once.
		/// </summary>
		public void DraggingDone() {
			sixDOFsState = SixDOFsState.NULL;
		}

		/// <summary>
		/// Finds the point on the picked axis line through pos_ that is closest to a line through
		/// the cursor along (-1, 0, 0), using the closest-points formula between two lines. sc is
		/// the parameter along the axis, and a zero D (parallel lines) returns the zero vector.
		/// </summary>
		Vector3d GetXYZClickPoint(Vector3d worldCursor) {
			Vector3d _FinalPoint = new Vector3d();
			Vector3d direction = new Vector3d(-1, 0, 0);
			Vector3d O = worldCursor;
			if(sixDOFsState == SixDOFsState.X_Click) {

				Vector3d d2 = x.vector;
				Vector3d P2_0 = pos_;
				Vector3d w = O - pos_;

				double a = Vector3d.Dot(direction, direction);        // always >= 0
				double b = Vector3d.Dot(direction, d2);
				double c = Vector3d.Dot(direction, w);
				double d = Vector3d.Dot(d2, w);
				double e = Vector3d.Dot(d2, d2);
				double D = a * e - b * b;   // always >= 0
				// compute the line parameters of the two closest points
				if(D == 0) return _FinalPoint;
				double sc = (a * d - b * c) / D;

				// For example, with y.vector still (0, 1, 0): a = 1, b = 0, e = 1, D = 1 and sc =
				// d, the cursor's y offset from pos_, so the point moves only along y.
				_FinalPoint = P2_0 + sc * d2;
				return _FinalPoint;
			}
			else if(sixDOFsState == SixDOFsState.Y_Click) {
				Vector3d d2 = y.vector;
				Vector3d P2_0 = pos_;
				Vector3d w = O - pos_;

				double a = Vector3d.Dot(direction, direction);         // always >= 0
				double b = Vector3d.Dot(direction, d2);
				double c = Vector3d.Dot(direction, w);
				double d = Vector3d.Dot(d2, w);
				double e = Vector3d.Dot(d2, d2);
				double D = a * e - b * b;   // always >= 0
				// compute the line parameters of the two closest points
				if(D == 0) return _FinalPoint;
				double sc = (a * d - b * c) / D;

				_FinalPoint = P2_0 + sc * d2;
				return _FinalPoint;

			}
			else if(sixDOFsState == SixDOFsState.Z_Click) {

				Vector3d d2 = z.vector;
				Vector3d P2_0 = pos_;
				Vector3d w = O - pos_;

				double a = Vector3d.Dot(direction, direction);         // always >= 0
				double b = Vector3d.Dot(direction, d2);
				double c = Vector3d.Dot(direction, w);
				double d = Vector3d.Dot(d2, w);
				double e = Vector3d.Dot(d2, d2);
				double D = a * e - b * b;   // always >= 0
				// compute the line parameters of the two closest points
				if(D == 0) return _FinalPoint;
				double sc = (a * d - b * c) / D;

				_FinalPoint = P2_0 + sc * d2;
				return _FinalPoint;
			}
			// Any other state yields the zero vector.
			return _FinalPoint;
		}
		/// <summary>
		/// Narrows each entry to float for the float Quaternion.FromMatrix.
		/// </summary>
		Matrix3 ToMatrix3(Matrix3d m) {
			return new Matrix3() {
				M11 = (float)m.M11,
				M12 = (float)m.M12,
				M13 = (float)m.M13,
				M21 = (float)m.M21,
				M22 = (float)m.M22,
				M23 = (float)m.M23,
				M31 = (float)m.M31,
				M32 = (float)m.M32,
				M33 = (float)m.M33
			};
		}
	}
}
