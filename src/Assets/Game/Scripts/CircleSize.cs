// The value on a circle: 2 to 2048, as indexes 0 to 10 into Circle.scores.
public enum CircleSize
{
    _2,
    _4,
    _8,
    _16,
    _32,
    _64,
    _128,
    _256,
    _512,
    _1024,
    _2048
}
