namespace StarTrophies
{
    public static class SharedDataCopy
    {
        // Поверхностная копия объекта: все поля те же, но сам объект новый, так что клон
        // можно менять, не трогая оригинал.
        public static T ShallowCopy<T>(T source) where T : class
        {
            if (source == null) return null;
            return (T)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(source, null);
        }
    }
}
