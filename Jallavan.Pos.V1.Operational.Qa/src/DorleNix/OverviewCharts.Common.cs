/*
 * Holds one group's name, quantity and revenue, with a flag for fee rows.
 */
namespace DorleNix;
internal sealed record GroupRevenue(string Name,decimal Quantity,decimal Revenue,bool Fee=false);
