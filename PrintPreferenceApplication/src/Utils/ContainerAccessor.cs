using Unity;

namespace PrintPreferenceApplication.Utils
{
    /// <summary>
    /// Hands the application's dependency injection container to the classes that resolve from it.
    /// </summary>
    public static class ContainerAccessor
    {
        private static IUnityContainer s_container;

        public static void SetContainer(IUnityContainer container)
        {
            s_container = container;
        }

        public static IUnityContainer GetContainer()
        {
            return s_container;
        }
    }
}
