/*
 * Holds a source id, a group id and piece ids as a record.
 */
using Rhino.Geometry;

namespace CynoVel;

internal sealed record WorkingFamily(Guid SourceId, Guid GroupId, Guid[] PieceIds);
