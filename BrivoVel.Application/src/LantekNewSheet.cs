/*
 * Immutable sheet record; equality compares all ten fields, not the integer Id alone.
 */
namespace BrivoVel.Application;

public sealed record LantekNewSheet(
    int Id, 
    string Job, 
    string Nest, 
    string Quality, 
    decimal Thickness, 
    decimal Gross, 
    decimal Net, 
    decimal Hours, 
    decimal Length, 
    decimal Width);
