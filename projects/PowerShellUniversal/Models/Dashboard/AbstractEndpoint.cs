using System.Collections.Generic;
using System.Runtime.Serialization;

namespace UniversalDashboard.Models
{
    /// <summary>
    /// What every app endpoint carries: its id (Name), the session, page and app it belongs to,
    /// the roles allowed to call it, the variables captured when it was registered and the ids of
    /// endpoints registered inside it. AverageExecutionTime is a moving average in milliseconds.
    /// </summary>
    [DataContract]
    public abstract class AbstractEndpoint
    {
        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public string SessionId { get; set; }

        [DataMember(Order = 3)]
        public string PageId { get; set; }

        [DataMember(Order = 4)]
        public long DashboardId { get; set; }

        [DataMember(Order = 5)]
        public string[] Role { get; set; }

        [DataMember(Order = 6)]
        public bool Websocket { get; set; }

        /// <summary>
        /// The file name of the script that defined the endpoint.
        /// </summary>
        [DataMember(Order = 7)]
        public string File { get; set; }

        /// <summary>
        /// Ids of endpoints registered while this one ran; they are removed with it.
        /// </summary>
        [DataMember(Order = 8)]
        public List<string> Children { get; set; } = new List<string>();

        /// <summary>
        /// The JSON result of a static endpoint, returned without running the script again.
        /// </summary>
        [DataMember(Order = 9)]
        public string StaticValue { get; set; }

        public Dictionary<string, object> Variables { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Variable names captured from the session in addition to those the script uses.
        /// </summary>
        public List<string> PostProcessVariables { get; set; } = new List<string>();

        public double AverageExecutionTime { get; set; }

        public MovingAverage MovingAverage { get; } = new MovingAverage();

        /// <summary>
        /// True when there is something to run.
        /// </summary>
        public abstract bool HasCallback { get; }
    }

    /// <summary>
    /// The average of the last values added, over a fixed window.
    /// </summary>
    public class MovingAverage
    {
        private readonly Queue<double> _values = new Queue<double>();
        private readonly int _windowSize;
        private double _sum;

        public MovingAverage(int windowSize = 10)
        {
            _windowSize = windowSize < 1 ? 1 : windowSize;
        }

        /// <summary>
        /// Adds a value and returns the average of the window including it.
        /// </summary>
        public double NextValue(double value)
        {
            lock (_values)
            {
                _values.Enqueue(value);
                _sum += value;

                if (_values.Count > _windowSize)
                {
                    _sum -= _values.Dequeue();
                }

                return _sum / _values.Count;
            }
        }
    }
}
