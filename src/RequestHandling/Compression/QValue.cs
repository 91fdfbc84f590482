namespace Taxation.Gateway.Agent.RequestHandling.Compression
{
    /// <summary>
    /// One entry of an Accept-Encoding value: a name and its weight (q, 0 to 1, default 1).
    /// </summary>
    public struct QValue
    {
        public QValue(string name, double weight)
        {
            this.Name = name;
            this.Weight = weight;
        }

        public string Name { get; }

        public double Weight { get; }

        public bool IsEmpty => this.Name == null;

        public override string ToString()
        {
            return this.IsEmpty ? string.Empty : $"{this.Name};q={this.Weight}";
        }
    }
}
