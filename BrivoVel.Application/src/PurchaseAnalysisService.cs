/*
 * Checks purchase-analysis filters, turns stock, order and price figures into one line's suggested
 * purchase with priority and price warnings, and reprices lines a user has edited. Calculate
 * divides quantity outputs by the unit factor, while Recalculate and Suggest work on prices only.
 */
using System;
using System.Linq;

namespace BrivoVel.Application;

public sealed record PurchaseAnalysisChange(
	PurchaseAnalysisFilter Filter,
	PurchaseAnalysisEdit[] Lines,
	string Scope,
	bool AutoLabels = true);

public sealed record PurchaseAnalysisOrder(
	PurchaseAnalysisFilter Filter,
	PurchaseAnalysisEdit[] Lines,
	string Scope,
	int CustomerId,
	string Description,
	Guid RequestId);

public sealed record PurchaseAnalysisAmounts(
	decimal Monthly,
	decimal Balance,
	decimal StockDays,
	decimal SafetyShortage,
	decimal PendingPurchase,
	decimal PendingSales,
	decimal Suggestion,
	string StockNote,
	string PriceNote);

public static class PurchaseAnalysisRules
{
	public static void Validate(PurchaseAnalysisFilter input)
	{
		if (input.From.Year < 1753 || input.From.Year > 9998 || input.To.Year < 1753 || input.To.Year > 9998 || input.To < input.From || input.Unit is < 1 or > 4 || input.Warehouses == null || input.Warehouses.Length > 500 || input.Warehouses.Any(w => w == null || w.Length > 100) || input.OrderPastDays is < -365000m or > 365000m || new[] { input.CodeFrom, input.CodeTo, input.Category, input.Subcategory, input.Group }.Any(v => v?.Length > 100))
			throw new ArgumentException("Analiz tarihlerini, birimi ve filtrelerini kontrol edin.");
	}

	public static PurchaseAnalysisAmounts Calculate(PurchaseAnalysisFilter filter, decimal factor, decimal outgoing, decimal balance, decimal safety, decimal pendingPurchase, decimal pendingSales, decimal latestPurchase, decimal production, decimal sales)
	{
		if (factor <= 0) throw new ArgumentException("Birim çarpanı geçersiz.");
		// The end is 23:59:59.099 on To, so From equal to To gives just under one day rather than
		// zero, and outgoing is spread over almost whole days.
		var days = (decimal)(filter.To.ToDateTime(new TimeOnly(23, 59, 59, 99)) - filter.From.ToDateTime(TimeOnly.MinValue)).TotalDays;
		var daily = days == 0 ? 0 : outgoing / days;
		var available = balance - pendingSales + pendingPurchase;
		var stock = daily == 0 ? 0 : available / daily;
		var shortage = safety - available;
		var need = daily * filter.StockDays + pendingSales;
		decimal suggestion = 0;
		string note;
		if (need > balance)
		{
			// With SafeStock the raw shortage is used and not divided by factor. Otherwise, for
			// example, daily 2, StockDays 10, pendingSales 5 gives need 25; with balance 10 and
			// pendingPurchase 5 the result is (25 - 15) / factor, which is 10 when factor is 1.
			suggestion = filter.SafeStock ? shortage : need > 0 ? (need - (balance + pendingPurchase)) / factor : 0;
			// && binds tighter than ||. In the same example stock is (10 - 5 + 5) / 2 = 5, which
			// is not below 5, so the note asks for an order within 10 days.
			note = filter.SafeStock && safety != 0 && balance / safety < 1 || !filter.SafeStock && stock < 5 ? "Acil Sipariş Girilmeli !!" : stock < 10 ? "10 Gün İçinde Sipariş Girilmeli !!" : "Normal Öncelikte Sipariş Girilmeli !!";
		}
		else note = "Stok Yeterli.";
		var cost = latestPurchase <= 0 ? production : latestPurchase;
		var price = cost >= sales ? "Satış Fiyatı Artırılmalı!!! Zararına Satış!!" : "";
		// With cost 100 and Profit 20 the threshold is 120, so sales of 110 add only this second
		// warning.
		if (cost + cost / 100 * filter.Profit > sales) price += "\nSatış Fiyatı Artırılmalı!!! İstenilen Kar ile Uyuşmuyor.";
		// Stock days and shortage are not scaled by factor, and shortage and suggestion are
		// clamped at zero.
		return new(daily * 30 / factor, balance / factor, stock, Math.Max(0, shortage), pendingPurchase / factor, pendingSales / factor, Math.Max(0, suggestion), note, price);
	}

	public static PurchaseAnalysisEdit Recalculate(PurchaseAnalysisEdit line, decimal vat)
	{
		var multiplier = 1 + vat / 100;
		// Only a VAT rate of -100 makes the multiplier zero.
		if (multiplier == 0) throw new CardRuleException("KDV oranı fiyat hesaplamasına uygun değil.", 400, null);
		var purchase = line.Changed == "PurchaseVat" ? line.PurchaseVat / multiplier : line.Purchase;
		var sales = line.Changed == "SalesVat" ? line.SalesVat / multiplier : line.Sales;
		// With purchase 100 and sales 125 the margin is 25. A zero purchase price keeps the old
		// margin.
		return line with{Purchase=purchase,Sales=sales,Margin=purchase==0?line.Margin:sales/purchase*100-100};
	}

	public static decimal Suggest(decimal latest, decimal production, decimal margin)
	{
		// With latest 0, production 80 and margin 25 this returns 100.
		return (latest <= 0 ? production : latest) * (1 + margin / 100);
	}
}
