/*
 * Parameter exposes an untyped value and defaults to non-animated, with a 0–0 time range; Param<T>
 * adds a typed Value that DynamicValue boxes, and Constant<T> returns a fixed stored value.
 */
namespace Lorsara.Frontend4.Psg {
    public abstract class Parameter
    {
        public abstract object DynamicValue { get; }

        public virtual  bool IsList { get { return false; } }
        public virtual bool IsAnimated { get { return false; } }
        /// <summary>
        /// The default reports no change.
        /// </summary>
        public virtual bool Update(double time) { return false; }
        public virtual void Validate() { }

        public virtual double StartTime { get { return 0; } }
        public virtual double EndTime   { get { return 0; } }
    }

    public abstract class Param<T> : Parameter
    {
        public abstract T Value { get; }
        public override object DynamicValue { get { return Value; } }
    }

    public class Constant<T> : Param<T>
    {
        public T Data;
        public override T Value { get { return Data; } }
        public Constant(T data) { Data = data; }
    }
}
