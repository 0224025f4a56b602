// Stand-in for Graphlib (io.takina.gtfo.Graphlib), the GTFO mod that draws stat graphs: a graph
// samples its data sources SampleRate times a second and keeps the latest value of each, with its
// label and unit, as the text it shows. Nothing is drawn.
using System;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Graphlib
{
    public class StatGraphConfig
    {
        public StatGraph.DataSource[] Sources = Array.Empty<StatGraph.DataSource>();
        public string Unit = "";
        public float PlotMin, PlotMax, PlotAutoScaleIncrement, SampleRate = 1f;
        public bool PlotAutoScale, AbbreviateWithSIPrefix;
        public int Precision;
    }

    public class StatGraph : MonoBehaviour
    {
        public class DataSource
        {
            public string Label = "";
            public Func<float> ValueProvider = () => 0f;
        }

        private StatGraphConfig _config = new();
        private float _nextSample;

        public RectTransform RT { get; private set; } = null!;
        public Vector2 Size => PlotSize;
        public Vector2 PlotSize { get; set; }

        /// <summary>The latest sample of each source, as the graph's legend shows it.</summary>
        public string Readout { get; private set; } = "";

        /// <summary>Makes a graph under the parent; it stays hidden until its owner shows it.</summary>
        public static StatGraph Create(RectTransform parent, Vector2 size, StatGraphConfig config)
        {
            var obj = new GameObject("Graphlib.StatGraph");
            var rt = obj.AddComponent<RectTransform>();
            rt.SetParent(parent);
            var graph = obj.AddComponent<StatGraph>();
            graph.RT = rt;
            graph.PlotSize = size;
            graph._config = config;
            obj.SetActive(false);
            return graph;
        }

        private void Update()
        {
            if (Time.time < _nextSample)
                return;
            _nextSample = Time.time + 1f / _config.SampleRate;
            Readout = string.Join(" | ", _config.Sources.Select(s =>
                $"{s.Label} {s.ValueProvider().ToString($"F{_config.Precision}")}{_config.Unit}"));
        }
    }
}

namespace Graphlib.UI
{
    public static class TMPUtil
    {
        public static bool CreateTMP(string name, Transform parent, out TextMeshPro tmp) => Create(name, parent, out tmp);

        public static bool CreateTMPUGUI(string name, Transform parent, out TextMeshProUGUI tmp) => Create(name, parent, out tmp);

        private static bool Create<T>(string name, Transform parent, out T tmp) where T : TMP_Text
        {
            var obj = new GameObject(name);
            obj.AddComponent<RectTransform>().SetParent(parent);
            tmp = obj.AddComponent<T>();
            return true;
        }
    }
}
