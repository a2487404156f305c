/*
 * Immutable producer receipt line holding material, unit data, quantity, price, four named rates
 * and optional text, VAT and project.
 */
namespace BrivoVel.Application;

public sealed record ProducerReceiptLine(int Id,int MaterialId,string Unit,int UnitSequence,decimal UnitFactor,decimal Quantity,decimal Price,decimal IncomeTaxRate,decimal PastureRate,decimal SocialSecurityRate,decimal ExchangeRegistrationRate,string IncomeTaxCode="",string TagNumber="",string Description="",decimal VatRate=0,int ProjectId=0);
