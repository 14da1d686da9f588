/*
 * Records an invoice's number, test flag and gross amount, together with the bank credits paid
 * against it.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed record ProviderBankCredit(DateOnly PaidOn, decimal Amount, string? Note);

public sealed record ProviderInvoicePayments(string Number, bool Test, decimal Gross, ProviderBankCredit[] Credits);
