/*
 * Four-part version number (Major.Minor.Patch, Build) with ordering, typed equality and hashing.
 * Channel appears only in ToString and is ignored by CompareTo, Equals and GetHashCode, so equal
 * numbers on different channels count as equal.
 */
using System;

namespace CaldaFen.Interfaces
{
	public class VersionInfo : IEquatable<VersionInfo>, IComparable<VersionInfo>
	{
		public long Major { get; set; }
		public long Minor { get; set; }
		public long Patch { get; set; }
		public long Build { get; set; }
		public string Channel { get; set; }

		/// <summary>
		/// Fields are compared in order and the first difference decides. For example, 1.2.0 Build
		/// 9 sorts before 1.10.0 Build 1, because Minor 2 is less than 10.
		/// </summary>
		public int CompareTo(VersionInfo other)
		{
			if (Major != other.Major)
				return Major.CompareTo(other.Major);
			if (Minor != other.Minor)
				return Minor.CompareTo(other.Minor);
			if (Patch != other.Patch)
				return Patch.CompareTo(other.Patch);
			return Build.CompareTo(other.Build);
		}

		public override string ToString()
		{
			// With Channel "Beta" this gives "1.2.3 Build 4 (Beta)". An empty Channel leaves a
			// trailing space.
			return $"{Major}.{Minor}.{Patch} Build {Build} {((String.IsNullOrEmpty(Channel)) ? "" : "(" + Channel + ")")}";
		}

		public bool Equals(VersionInfo other) =>
			 (Major, Minor, Patch, Build).Equals((other.Major, other.Minor, other.Patch, other.Build));

		public override int GetHashCode() => (Major, Minor, Patch, Build).GetHashCode();

		public static bool operator <(VersionInfo left, VersionInfo right) => left.CompareTo(right) < 0;
		public static bool operator >(VersionInfo left, VersionInfo right) => left.CompareTo(right) > 0;
		public static bool operator <=(VersionInfo left, VersionInfo right) => left.CompareTo(right) <= 0;
		public static bool operator >=(VersionInfo left, VersionInfo right) => left.CompareTo(right) >= 0;
	}
}
