/*
 * Holds five identifiers that form one QA scope, with a shared Fixture instance of fixed values
 * for tests.
 */
using System;
namespace Jallavan.QaCheckout;
public sealed record QaScope(Guid Tenant,Guid Store,Guid Terminal,Guid Device,Guid Operator){
 public static readonly QaScope Fixture=new(Guid.Parse("10000000-0000-0000-0000-000000000001"),Guid.Parse("20000000-0000-0000-0000-000000000001"),Guid.Parse("30000000-0000-0000-0000-000000000001"),Guid.Parse("40000000-0000-0000-0000-000000000001"),Guid.Parse("50000000-0000-0000-0000-000000000001"));}
