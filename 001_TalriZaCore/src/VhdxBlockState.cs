/*
 * Names three block states, each held as one byte with fixed, non-consecutive values.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriZa.Core;

public enum VhdxBlockState : byte
{
    NotPresent = 0,
    Zero = 2,
    FullyPresent = 6
}
