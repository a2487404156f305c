namespace BrivoVel.Application;

/// <summary>Arguments for saving a document number template.</summary>
public sealed record NumberTemplateSave(int Id,string Mode,string Scope,string Version,int Module,int Operation,string Description,string Prefix,int Number,int Length,string Department,int UserId);

/// <summary>Request to change a document number template.</summary>
public sealed record NumberTemplateCommand(int Id,string Mode,string Scope,string Version,bool Reset=false,DateTime? From=null,DateTime? To=null,string? Department=null);
