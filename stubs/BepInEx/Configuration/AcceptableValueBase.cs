// Stand-in for BepInEx's AcceptableValueBase: what values a setting accepts, and how a value outside is brought in.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
    }
}
