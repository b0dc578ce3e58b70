/*
 * Maps the serial port names Com1 through Com20 onto consecutive short values, starting at zero.
 */
namespace CommLib;

/// <summary>Communications ポート番号列挙</summary>
/// <remarks>OS上は１から始まるポート番号を０から始める列挙にする</remarks>
public enum PortValues : short
{
    Com1 = 0,
    Com2 = 1,
    Com3 = 2,
    Com4 = 3,
    Com5 = 4,
    Com6 = 5,
    Com7 = 6,
    Com8 = 7,
    Com9 = 8,
    Com10 = 9,
    Com11 = 10,
    Com12 = 11,
    Com13 = 12,
    Com14 = 13,
    Com15 = 14,
    Com16 = 15,
    Com17 = 16,
    Com18 = 17,
    Com19 = 18,
    /// <summary>
    /// The last named port: Com20 holds 19, which is its port number minus one.
    /// </summary>
    Com20 = 19,
};
