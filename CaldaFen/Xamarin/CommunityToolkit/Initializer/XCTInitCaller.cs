/*
 * Exposes the community toolkit's XCT.Init helper through an instance method, CallInit.
 */
namespace Xamarin.CommunityToolkit.Initializer
{
    sealed class XCTInitCaller
    {
        public void CallInit() => Xamarin.CommunityToolkit.Helpers.XCT.Init();
    }
}
