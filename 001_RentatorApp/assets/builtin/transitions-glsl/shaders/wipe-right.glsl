// Wipe: a soft edge runs from the right edge to the left; behind it the incoming clip shows.
uniform float smoothness; // = 0.09

vec4 transition(vec2 uv)
{
    float edge = progress * (1.0 + smoothness);
    float amount = 1.0 - smoothstep(edge - smoothness, edge, 1.0 - uv.x);
    return mix(getFromColor(uv), getToColor(uv), amount);
}
