// Stand-in for the host ORM's (Neo) nullable date value.
using System;

namespace Neo.Core
{
    [Serializable]
    public sealed class NeoDate : IComparable
    {
        private readonly DateTime? value;

        public NeoDate() { }
        public NeoDate(DateTime value) { this.value = value; }

        public static NeoDate Today => new NeoDate(DateTime.Today);
        public bool HasValue => value.HasValue;
        public DateTime Value => value.Value;

        public NeoDate AddDays(double days) => value.HasValue ? new NeoDate(value.Value.AddDays(days)) : this;
        public string ToString(string format) => value.HasValue ? value.Value.ToString(format) : "";
        public string ToShortDateString() => value.HasValue ? value.Value.ToShortDateString() : "";
        public TimeSpan Subtract(DateTime other) => (DateTime)this - other;
        public override string ToString() => value.HasValue ? value.Value.ToString() : "";
        public override bool Equals(object obj) => obj is NeoDate other && other.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public int CompareTo(object obj) => Nullable.Compare(value, (obj as NeoDate)?.value);

        public static implicit operator NeoDate(DateTime value) => new NeoDate(value);
        public static implicit operator NeoDate(DateTime? value) => value.HasValue ? new NeoDate(value.Value) : new NeoDate();
        public static implicit operator DateTime?(NeoDate date) => date?.value;
        public static implicit operator DateTime(NeoDate date) => date?.value ?? DateTime.MinValue;

        public static bool operator ==(NeoDate a, NeoDate b) => a?.value == b?.value;
        public static bool operator !=(NeoDate a, NeoDate b) => a?.value != b?.value;
        public static bool operator <(NeoDate a, NeoDate b) => a?.value < b?.value;
        public static bool operator >(NeoDate a, NeoDate b) => a?.value > b?.value;
        public static bool operator <=(NeoDate a, NeoDate b) => a?.value <= b?.value;
        public static bool operator >=(NeoDate a, NeoDate b) => a?.value >= b?.value;
        public static bool operator <(DateTime a, NeoDate b) => a < b?.value;
        public static bool operator >(DateTime a, NeoDate b) => a > b?.value;
        public static bool operator <=(DateTime a, NeoDate b) => a <= b?.value;
        public static bool operator >=(DateTime a, NeoDate b) => a >= b?.value;
    }

    public static class NeoDateExtensions
    {
        /// <summary>NeoDate.Value read as the host's date value, whose DateTime is the date itself.</summary>
        extension<T>(T value) where T : struct, IComparable<DateTime>
        {
            public DateTime DateTime => (DateTime)(object)value;
        }
    }
}
