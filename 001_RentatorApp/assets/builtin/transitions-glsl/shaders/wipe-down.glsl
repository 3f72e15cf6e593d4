// Wipe: a soft edge runs from the bottom edge up; behind it the incoming clip shows.
uniform float smoothness; // = 0.09

vec4 transition(vec2 uv)
{
    float edge = progress * (1.0 + smoothness);
    float amount = 1.0 - smoothstep(edge - smoothness, edge, uv.y);
    return mix(getFromColor(uv), getToColor(uv), amount);
}
