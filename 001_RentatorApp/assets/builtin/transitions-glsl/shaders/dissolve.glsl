// Dissolve: the frame is cut into small cells, each switching to the incoming clip at its own
// random moment.
uniform float cellSize; // = 4.0
uniform float smoothness; // = 0.1

float cellNoise(vec2 cell)
{
    return fract(sin(dot(cell, vec2(12.9898, 78.233))) * 43758.5453);
}

vec4 transition(vec2 uv)
{
    float moment = cellNoise(floor(uv * resolution / max(cellSize, 1.0)));
    float amount = smoothstep(moment, moment + smoothness, progress * (1.0 + smoothness));
    return mix(getFromColor(uv), getToColor(uv), amount);
}
