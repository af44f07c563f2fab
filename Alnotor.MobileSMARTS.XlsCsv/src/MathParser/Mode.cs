/*
 * Declares the Mode enum, whose values RAD, DEG and GRAD are 0, 1 and 2.
 */
namespace MathParser
{
    public enum Mode { RAD, DEG, GRAD };
}
