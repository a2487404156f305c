#nullable disable
using System;

namespace BrivoVel.Application;

/// <summary>Şirket, departman, kullanıcı kimliği/adı ve zaman bilgisini taşır.</summary>
public sealed record ImportedRecordActor(string Company, string Department, int UserId, string UserName, DateTime Now);
