using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.SqlClient;
using Quantum;
using BrivoVel.Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;

namespace BrivoVel.Server { internal sealed record ServiceMaintenanceSave(int Id, string Version, string Scope, Dictionary<string, JsonElement> Values, int[]? Receivers = null, int[]? Technicians = null, int[]? MobileUsers = null, bool ConfirmWarnings = false, Dictionary<string, string>? NewCustomer = null, ServiceMaintenanceNewSerial? NewSerial = null); internal sealed record ServiceMaintenanceNewSerial(int MaterialId, string Serial = "", string Serial2 = "", string Serial3 = "", string Brand = "", string Model = "", string Chassis = "", string BatteryBrand = "", string BatteryModel = "", int BatteryYear = 0, string BatteryGroup = "", string BatteryCabinet = ""); internal sealed record ServiceMaintenanceCommand(string Action, int Id, string Version, string Scope, Dictionary<string, JsonElement>? Values = null, string Text = "", string DefaultCode = "", int RelatedId = 0, int Count = 0); }
