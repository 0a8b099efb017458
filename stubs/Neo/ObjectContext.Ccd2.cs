// Stand-in for the host ORM's (Neo) members that the clinical CCD sections use: the entity's deleted state,
// and the date of NeoDate's value.
using System;

namespace Neo.Core
{
    public abstract partial class EntityObject
    {
        /// <summary>Deleted in this context and not yet saved.</summary>
        public bool IsDeleted => Deleted;
    }

    public static class Ccd2CoreExtensions
    {
        /// <summary>NeoDate.Value read as the host's date value, whose DateTime is the date itself.</summary>
        extension<T>(T value) where T : struct, IComparable<DateTime>
        {
            public DateTime DateTime => (DateTime)(object)value;
        }
    }
}
