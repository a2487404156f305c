/*
 * Declares two records: a command with content, mode and options, and a state made of section
 * dictionaries and a material list.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Id, Version and Confirmed can be left out.
/// </summary>
internal sealed record TorlanorSyratoCommand(string Content,int Mode,TorlanorSyratoOptions Options,int Id=0,string Version="",bool Confirmed=false);

internal sealed record TorlanorSyratoState(
    Dictionary<string,object> Customer,
    Dictionary<string,object> Sales,
    Dictionary<string,object> Project,
    Dictionary<string,object> Warehouse,
    Dictionary<string,object> Payment,
    Dictionary<string,object> Existing,
    List<Dictionary<string,object>> Materials);
