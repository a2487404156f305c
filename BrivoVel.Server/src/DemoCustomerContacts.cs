/*
 * Keeps demo contact people in memory under their own ids, with photos in a parallel dictionary,
 * and links each contact to a customer card through its "CariId" string. Opening, saving,
 * previewing and unlinking first check that the contact belongs to the given customer. Save and
 * Unlink also compare a fingerprint version that covers the photo. A contact saved as the default
 * copies its fields into the parent card, under this class's lock and then the card store's.
 */
using System.Globalization;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class DemoCustomerContacts
{
    private static readonly object Gate=new();
    /// <summary>
    /// Last contact id handed out; the first saved contact gets 1.
    /// </summary>
    private static int next;
    private static readonly Dictionary<int,Dictionary<string,string>> Records=new();
    private static readonly Dictionary<int,string?> Photos=new();
    /// <summary>
    /// Adding the photo as a "Photo" entry means a changed photo alone changes the version.
    /// </summary>
    private static string Version(int id)=>CustomerCardRules.Fingerprint(Records[id].Concat([new("Photo",Photos.GetValueOrDefault(id))]).ToDictionary(p=>p.Key,p=>p.Value));
    internal static object[] List(int customer)
    {
        // The default contact comes first, then names in Turkish-culture case-insensitive order;
        // "id" becomes an int and boolean fields become bools.
        lock(Gate)return Records.Where(p=>p.Value["CariId"]==customer.ToString()).OrderByDescending(p=>p.Value.GetValueOrDefault("VarsayilanIletisim")=="true").ThenBy(p=>p.Value.GetValueOrDefault("Adi"),StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"),true)).Select(p=>(object)p.Value.ToDictionary(v=>v.Key,v=>v.Key=="id"?(object)p.Key:CustomerContactRules.Fields.Any(f=>f.Key==v.Key&&f.Kind=="boolean")?(object)(v.Value=="true"):v.Value)).ToArray();
    }
    internal static object Open(int customer,int id,string scope)
    {
        lock(Gate)
        {
            // Id 0 stands for a new contact and skips the ownership check; for any other id, a
            // contact under another customer is reported the same as a missing one.
            if(id>0&&(!Records.ContainsKey(id)||Records[id]["CariId"]!=customer.ToString()))throw new ErpAccessDeniedException();
            return new
            {
                Id=id,CustomerId=customer,ParentId=customer,Version=id==0?CustomerContactStore.Version(new Dictionary<string,object?>()):Version(id),
                ParentVersion=CustomerCardRules.Fingerprint(DemoCustomerCards.Read(customer)),
                Scope=scope,Values=id==0?CustomerContactRules.Defaults():Records[id],Fields=CustomerContactRules.Fields,
                Photo=Photos.GetValueOrDefault(id),Suggestions=Records.Values.Select(v=>v.GetValueOrDefault("SahisMeslek")).Where(s=>!string.IsNullOrWhiteSpace(s)).Distinct(),
                Warnings=Array.Empty<object>(),Save="manual",
                Rank=0
            };
        }
    }
    internal static int Save(ContactSave input,string scope)
    {
        lock(Gate)
        {
            var values=CustomerContactRules.Validate(input,false);
            if(input.Scope!=scope)throw new CardRuleException("Oturum değişti.",409);
            if(input.Id>0&&(!Records.ContainsKey(input.Id)||Records[input.Id]["CariId"]!=input.CustomerId.ToString()))throw new ErpAccessDeniedException();
            if(input.Version!=(input.Id==0?CustomerContactStore.Version(new Dictionary<string,object?>()):Version(input.Id)))throw new CardRuleException("Kişi değişti.",409);
            if(Records.Any(p=>p.Key!=input.Id&&string.Equals(p.Value["Kodu"],values["Kodu"],StringComparison.OrdinalIgnoreCase)))throw new CardRuleException("İletişim kodu zaten kullanılıyor.",409);
            var photo=Photos.GetValueOrDefault(input.Id);
            // The photo is kept unless flagged as changed; a decoded null clears it, otherwise the
            // submitted base64 text is stored as a data URI with the detected MIME type.
            if(input.PhotoChanged){var b=CustomerContactRules.Photo(input.Photo);photo=b is null?null:$"data:{CustomerContactRules.Mime(b)};base64,{input.Photo}";}
            if(input.LinkedCustomerId>0){var parent=DemoCustomerCards.Read(input.LinkedCustomerId);
                if(values["VarsayilanIletisim"]=="true")
                {
                    if(CustomerCardRules.Fingerprint(parent)!=input.ParentVersion)throw new CardRuleException("Cari değişti.",409);
                    // The parent card must match ParentVersion before default-contact fields are
                    // written to it, and then every other contact of that customer loses its
                    // default flag.
                    DemoCustomerCards.ApplyContact(input.LinkedCustomerId,values);
                    foreach(var other in Records.Values.Where(r=>r["CariId"]==input.LinkedCustomerId.ToString()))other["VarsayilanIletisim"]="false";
                }
            }
            // CariId is taken from LinkedCustomerId, so a save can move a contact to another
            // customer, and 0 leaves it unlinked.
            var id=input.Id==0?++next:input.Id;values["CariId"]=input.LinkedCustomerId.ToString();values["id"]=id.ToString();
            Records[id]=values;Photos[id]=photo;return id;
        }
    }
    internal static object Preview(int customer,int id,string scope){lock(Gate){if(!Records.ContainsKey(id)||Records[id]["CariId"]!=customer.ToString())throw new ErpAccessDeniedException();return new{Id=id,Version=Version(id),Scope=scope};}}
    internal static void Unlink(ContactUnlink input,string scope)
    {
        lock(Gate){
            // A wrong scope is reported as access denied here, unlike the 409 in Save.
            if(input.Scope!=scope||input.Id<=0||!Records.ContainsKey(input.Id)||Records[input.Id]["CariId"]!=input.CustomerId.ToString())throw new ErpAccessDeniedException();
            if(Version(input.Id)!=input.Version)throw new CardRuleException("Kişi değişti.",409);
            // The record stays stored with CariId "0", so it leaves the customer's list but its
            // code stays taken.
            Records[input.Id]["CariId"]="0";
        }
    }
}
