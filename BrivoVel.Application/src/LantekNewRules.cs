/*
 * Builds nesting lines from parts and sheets and prices them. Create matches parts to each sheet
 * by job, nest, quality and thickness. Quantity mode keeps one line per part; otherwise each
 * operation gets a share of the sheet, and Combine merges equal lines. Calculate prices one line
 * on its own.
 */
using System.Globalization;

namespace BrivoVel.Application;

public static class LantekNewRules
{
    public static LantekNewLine[] Create(IEnumerable<LantekNewPart> parts, IEnumerable<LantekNewSheet> sheets, bool quantityMode)
    {
        var lines=new List<LantekNewLine>();
        foreach(var sheet in sheets){
            var items=parts.Where(p=>p.Job==sheet.Job&&p.Nest==sheet.Nest&&p.Quality==sheet.Quality&&p.Thickness==sheet.Thickness).ToArray();
            if(quantityMode)
                lines.AddRange(items.Select(p=>new LantekNewLine(p.Name,p.Quality,p.Operation,p.Thickness,p.Gross,p.Quantity,p.Net,p.Seconds/60,sheet.Length,sheet.Width)));
            else
                foreach(var g in items.GroupBy(p=>p.Operation)){
                    var gross=g.Sum(p=>p.Gross);
                    // This is the percent of sheet gross taken by this operation. For example, 50
                    // of 200 gives 25, so the line takes 25% of the sheet's net and 25% of its
                    // hours, converted to minutes. A sheet gross of zero gives each operation the
                    // whole sheet.
                    var ratio=sheet.Gross==0?100:gross/sheet.Gross*100;
                    lines.Add(new LantekNewLine(sheet.Thickness.ToString("N1",CultureInfo.GetCultureInfo("tr-TR"))+" MM  "+sheet.Quality+" "+g.Key+" - "+sheet.Job,sheet.Quality,g.Key,sheet.Thickness,gross,g.Sum(p=>p.Quantity),sheet.Net/100*ratio,sheet.Hours/100*ratio*60,sheet.Length,sheet.Width));
                }
        }
        return quantityMode?[.. lines]:Combine(lines);
    }

    public static LantekNewLine[] Combine(IEnumerable<LantekNewLine> lines) => lines.GroupBy(l=>(l.Thickness,l.Operation,l.Quality,l.Description)).Select(g=>new LantekNewLine(g.Key.Description,g.Key.Quality,g.Key.Operation,g.Key.Thickness,g.Sum(l=>l.Quantity),g.Sum(l=>l.Count),g.Sum(l=>l.Net),g.Sum(l=>l.Minutes),g.Max(l=>l.Length),g.Max(l=>l.Width))).ToArray();

    public static LantekNewAmount Calculate(LantekNewPrice p)
    {
        var material=p.Material*p.Quantity+p.Bending*p.Quantity+p.Cutting*p.Minutes+p.Plasma*p.Quantity-p.Scrap*(p.Quantity-p.Net);
        var vat=material/100*p.Vat;
        var withheld=vat*p.Withholding;
        return new(material,vat,withheld,material+vat-withheld);
    }
}
