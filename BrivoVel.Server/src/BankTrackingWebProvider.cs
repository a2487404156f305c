/*
 * Pairs a live bank posting with the voucher or service invoice built from it.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

sealed record BankLiveVoucherPost(BankLivePosting Source,BankVoucherSave Voucher);
sealed record BankLiveInvoicePost(BankLivePosting Source,BankServiceInvoiceInput Invoice);
