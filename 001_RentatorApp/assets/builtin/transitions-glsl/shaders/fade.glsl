// Fade: the incoming clip shows through evenly as progress runs from 0 to 1.
vec4 transition(vec2 uv)
{
    return mix(getFromColor(uv), getToColor(uv), progress);
}
