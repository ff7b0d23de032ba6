// Stand-in for UnityEngine.Rect (Unity engine host): an axis-aligned 2D rectangle.
namespace UnityEngine
{
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y)
        {
        }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);

        public Vector2 position => new(x, y);
        public Vector2 size => new(width, height);
        public Vector2 center => new(x + width / 2f, y + height / 2f);

        // Moving the left edge keeps the right edge where it is.
        public float xMin
        {
            get => x;
            set
            {
                width += x - value;
                x = value;
            }
        }

        /// <summary>
        /// yMin, xMax and yMax can only be read here, while Unity gives each a setter that moves
        /// that edge.
        /// </summary>
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }
}
