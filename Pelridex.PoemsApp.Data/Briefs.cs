namespace Pelridex.PoemsApp.Data
{
    public class PoemBrief
    {
        public Guid Id { get; set; }

        public string? Title { get; set; }
    }

    public class TagPoemCount
    {
        public Guid Id { get; set; }

        public int Count { get; set; }
    }

    /// <summary>
    /// A registered picture with the poems linked to it in PoemPictureMap.
    /// </summary>
    public class PicturePoemCount
    {
        public Guid Id { get; set; }

        public int Count => PoemIds.Length;

        public Guid[] PoemIds { get; set; } = [];
    }
}
