/*
 * Builds 4x4 transform matrices as animatable parameters. Each class wraps one or more Param
 * inputs, computes its matrix from their current values on every read of Value, and forwards
 * animation checks, updates, validation and time ranges to those inputs.
 */
using System;
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Frontend4.Psg
{
    public class Translation : Param<Matrix4>
    {
        public Param<Vector3> Offset;
        public Translation(Param<Vector3> offset) { Offset = offset; }
        public override Matrix4 Value { get { return Matrix4.Translation(Offset.Value); } }

        public override bool IsAnimated { get { return Offset.IsAnimated; } }
        public override bool Update(double time) { return Offset.Update(time); }
        public override void Validate() { Offset.Validate(); }

        public override double StartTime { get { return Offset.StartTime; } }
        public override double EndTime { get { return Offset.EndTime;   } }
    }

    public class Rotation : Param<Matrix4>
    {
        public Param<Vector3> Axis;
        public Param<float>   Angle;

        public Rotation(Param<Vector3> axis, Param<float> angle) { Axis = axis; Angle = angle; }
        public override Matrix4 Value { get { return Matrix4.RotationAxis(Axis.Value, Angle.Value); } }

        public override bool IsAnimated { get { return Axis.IsAnimated || Angle.IsAnimated; } }

        /// <summary>
        /// Both updates run into locals before combining, because writing Axis.Update(time) ||
        /// Angle.Update(time) would skip the angle update whenever the axis reported true.
        /// </summary>
        public override bool Update(double time) {
            var a = Axis.Update(time);
            var b = Angle.Update(time);
            return a || b; 
        }

        public override void Validate() {
            Axis.Validate();
            Angle.Validate();
        }

        /// <summary>
        /// The span is the union of both inputs: axis 0–2 and angle 1–5 give 0 to 5.
        /// </summary>
        public override double StartTime { get { return Math.Min(Axis.StartTime, Angle.StartTime); } }
        public override double EndTime { get { return Math.Max(Axis.EndTime, Angle.EndTime); } }
    }
}
