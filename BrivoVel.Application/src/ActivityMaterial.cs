/*
 * Records that pair a material's identifying and grouping fields with cost movements matched by
 * material id.
 */
using System;
namespace BrivoVel.Application;
public sealed record ActivityMaterial(int Id, int Type, string Code, string Name, string Category, string Subcategory, string Group);
public sealed record ActivityMovement(int MaterialId, MaterialCostMovement Cost);
