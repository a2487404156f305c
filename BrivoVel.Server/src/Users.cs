/*
 * Holds the user field catalog, read from a JSON file under the content root when the catalog is
 * constructed, and the request records for deleting a user, copying permissions from one user to
 * another, and saving a user. The save record keeps its submitted contents out of its string form.
 */
using System.Collections.Generic;

namespace BrivoVel.Server
{
    internal sealed record UserFieldFile(UserField[] Fields);

    internal sealed class UserFieldCatalog
    {
        internal readonly UserField[] Fields;

        public UserFieldCatalog(Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
        {
            // Web defaults make property names match without regard to case, so camelCase JSON
            // fills these records. A missing or malformed file throws here, in the constructor.
            Fields = System.Text.Json.JsonSerializer.Deserialize<UserFieldFile>(
                System.IO.File.ReadAllText(System.IO.Path.Combine(environment.ContentRootPath, "Configuration", "user-fields.json")),
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)).Fields;
        }
    }

    internal sealed record UserProgram(string Code, string Name);

    internal sealed record UserProgramPermission(string Program, bool Oku, bool Ekle, bool Duzenle, bool Cikar);

    internal sealed record UserDelete(int Id, string Version, string Scope);

    internal sealed record UserPermissionPaste(int SourceId, int TargetId, string SourceVersion, string TargetVersion, string Scope);

    /// <summary>
    /// Callers that leave out the trailing parameters get null for Programs and Image and false for
    /// ImageChanged.
    /// </summary>
    internal sealed record UserSave(int Id, string Version, string Scope, System.Collections.Generic.Dictionary<string, string> Values, string Password, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, bool?>> Relations, System.Collections.Generic.List<UserProgramPermission> Programs = null, string Image = null, bool ImageChanged = false)
    {
        /// <summary>
        /// Override redacts the record-synthesized ToString so submitted field Values and Password never enter log/exception messages.
        /// </summary>
        public override string ToString() => "UserSave (submitted values and credentials hidden)";
    }
}
