// Stand-in for the BravaLor Datasource2 host SDK (the maker's, not available here):
// only what TDatasourceBullhorn calls, and the few public members a host drives a datasource with.
using System;
using System.Collections.Generic;

namespace BravaLor.Datasource2
{
    public abstract class TDatasourceBase
    {
        private readonly List<TDatasourceField> mFields = new List<TDatasourceField>();
        private int mIndex;

        public event Action<TDatasourceLogLevelEnum, string> LogEvent;
        public event Action<TDatasourceStatusEnum, int, int?> ProgressInfoEvent;

        public string IntegrationGuid { get; set; }
        public bool Failed { get; protected set; }
        public IList<TDatasourceField> Fields
        {
            get { return mFields.AsReadOnly(); }
        }

        public void Initialize(string aJsonDatasourceSettings, bool aFullImport)
        {
            CreateDatasourceFields();
            InitializeDatasource(aJsonDatasourceSettings, aFullImport);
        }

        // Adds the next batch of rows to aList; returns whether more rows follow.
        public bool GetNextRows(int aRequestSize, List<string[]> aList)
        {
            return AddDatasourceRows(ref mIndex, aRequestSize, null, aList);
        }

        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);
        protected abstract void CreateDatasourceFields();

        protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
        }

        protected void AddDatasourceField(TDatasourceField aField)
        {
            mFields.Add(aField);
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage)
        {
            LogEvent?.Invoke(aLevel, aMessage);
        }

        protected void FireProgressInfoEvent(TDatasourceStatusEnum aStatus, int aIndex, int? aTotal)
        {
            ProgressInfoEvent?.Invoke(aStatus, aIndex, aTotal);
        }
    }
}
