// Circle open: the incoming clip shows inside a circle that grows from the centre until it
// reaches the corners.
uniform float smoothness; // = 0.05

vec4 transition(vec2 uv)
{
    vec2 offset = (uv - 0.5) * vec2(ratio, 1.0);
    float dist = length(offset) / length(vec2(ratio, 1.0) * 0.5);
    float radius = progress * (1.0 + smoothness);
    float amount = 1.0 - smoothstep(radius - smoothness, radius, dist);
    return mix(getFromColor(uv), getToColor(uv), amount);
}
