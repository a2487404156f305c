/*
 * Pairs a material id with its dimension inputs for one lot request.
 */
namespace BrivoVel.Application;

public sealed record LotDimensionRequest(int MaterialId, DimInputs Dimensions);
