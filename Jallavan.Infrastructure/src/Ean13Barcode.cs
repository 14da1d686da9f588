namespace Jallavan.Infrastructure;

/// <summary>
/// EAN-13 bar pattern: 95 modules, '1' for a bar and '0' for a space, guards included; a value
/// that is not exactly 13 digits throws ArgumentException.
/// </summary>
public static class Ean13Barcode
{
    static readonly string[] L = ["0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011"];
    static readonly string[] G = ["0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111"];
    static readonly string[] R = ["1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100"];
    // The first digit is carried by the L/G parity of the left half.
    static readonly string[] Parity = ["LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"];

    public static string Encode(string value)
    {
        if (value is null || value.Length != 13 || !value.All(char.IsAsciiDigit))
            throw new ArgumentException("EAN-13 requires exactly 13 digits.", nameof(value));
        var parity = Parity[value[0] - '0'];
        var bits = new System.Text.StringBuilder(95);
        bits.Append("101");
        for (var i = 1; i <= 6; i++) bits.Append((parity[i - 1] == 'L' ? L : G)[value[i] - '0']);
        bits.Append("01010");
        for (var i = 7; i <= 12; i++) bits.Append(R[value[i] - '0']);
        bits.Append("101");
        return bits.ToString();
    }
}
