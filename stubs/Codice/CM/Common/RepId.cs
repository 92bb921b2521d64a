// Stand-in for the client library's repository id: a repository number and an optional module id.
namespace Codice.CM.Common
{
    public sealed class RepId
    {
        public static readonly RepId Invalid = new RepId(uint.MaxValue);

        public uint Id { get; }
        public uint DeprecatedModuleId { get; }

        public RepId(uint id) : this(id, 0) { }

        public RepId(uint id, uint deprecatedModuleId)
        {
            Id = id;
            DeprecatedModuleId = deprecatedModuleId;
        }

        public override bool Equals(object obj)
        {
            return obj is RepId other && other.Id == Id && other.DeprecatedModuleId == DeprecatedModuleId;
        }

        public override int GetHashCode()
        {
            return (int)(Id * 397 ^ DeprecatedModuleId);
        }

        // "42", or "42_3" with a module id: RepIdFromString reads both back.
        public override string ToString()
        {
            return DeprecatedModuleId == 0 ? Id.ToString() : Id + "_" + DeprecatedModuleId;
        }
    }
}
