using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal static class ErpElectronicTestAccount {
    internal static (string Company, string Password) Read(string executable) {
        if (!File.Exists(executable)) throw new CardRuleException("ERP derlenmiş uygulamasındaki test hesabı bulunamadı. Mevcut ERP uygulama bileşenini kurun.", StatusCodes.Status409Conflict);
        using var stream = File.OpenRead(executable);
        using var pe = new PEReader(stream);
        var metadata = pe.GetMetadataReader();
        var opCodes = typeof(OpCodes).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(f => f.FieldType == typeof(OpCode)).Select(f => (OpCode)f.GetValue(null)!).ToDictionary(o => (ushort)o.Value);
        var values = new Dictionary<string, string>();
        foreach (var handle in metadata.TypeDefinitions) {
            var type = metadata.GetTypeDefinition(handle);
            if (metadata.GetString(type.Name) != "FormMenu") continue;
            foreach (var methodHandle in type.GetMethods()) {
                var method = metadata.GetMethodDefinition(methodHandle);
                if (metadata.GetString(method.Name) != ".cctor") continue;
                var il = pe.GetMethodBody(method.RelativeVirtualAddress).GetILBytes()!;
                string? text = null;
                for (var i = 0; i < il.Length;) {
                    ushort o = il[i++];
                    if (o == 0xfe) o = (ushort)(0xfe00 | il[i++]);
                    if (!opCodes.TryGetValue(o, out var op)) throw new BadImageFormatException();
                    var operandStart = i;
                    var size = op.OperandType switch { OperandType.InlineNone => 0, OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar => 1, OperandType.InlineVar => 2, OperandType.InlineI8 or OperandType.InlineR => 8, OperandType.InlineSwitch => 4 + 4 * BitConverter.ToInt32(il, i), _ => 4 };
                    i += size;
                    if (op == OpCodes.Ldstr) text = metadata.GetUserString(MetadataTokens.UserStringHandle(BitConverter.ToInt32(il, operandStart) & 0x00ffffff));
                    else if (op == OpCodes.Stsfld && text is not null) {
                        var token = MetadataTokens.EntityHandle(BitConverter.ToInt32(il, operandStart));
                        var name = token.Kind == HandleKind.FieldDefinition ? metadata.GetString(metadata.GetFieldDefinition((FieldDefinitionHandle)token).Name)
                            : token.Kind == HandleKind.MemberReference ? metadata.GetString(metadata.GetMemberReference((MemberReferenceHandle)token).Name) : "";
                        if (name is "SmartEntegratorTestUsername" or "SmartEntegratorTestSifre") values[name] = text;
                    }
                    if (op != OpCodes.Ldstr) text = null;
                }
            }
        }
        if (!values.TryGetValue("SmartEntegratorTestUsername", out var company) || !values.TryGetValue("SmartEntegratorTestSifre", out var password))
            throw new CardRuleException("ERP uygulama sürümündeki test hesabı okunamadı.", StatusCodes.Status409Conflict);
        return (company, password);
    }
}
