// Pixelize: the outgoing clip breaks into blocks that grow to maxBlockSize pixels at the
// midpoint, where the clips swap, and shrink back into the incoming clip.
uniform float maxBlockSize; // = 24.0

vec4 transition(vec2 uv)
{
    float grow = 1.0 - abs(progress * 2.0 - 1.0);
    vec2 block = max(1.0, grow * maxBlockSize) / resolution;
    vec2 p = (floor(uv / block) + 0.5) * block;
    return mix(getFromColor(p), getToColor(p), smoothstep(0.4, 0.6, progress));
}
