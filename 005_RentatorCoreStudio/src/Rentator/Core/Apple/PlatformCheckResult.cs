/*
 * Grades platform compatibility: compatible, not recommended, or not compatible.
 */
namespace Rentator.Core.Apple
{
	public enum PlatformCheckResult
	{
		Compatible,
		NotRecommended,
		NotCompatible
	}
}
