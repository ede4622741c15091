/*
 * Base decorator for ResultObject. It keeps the wrapped object and, by default, sends every member
 * to it. Subclasses override the virtual members to add their own output on top of the wrapped
 * result. Decorators can be nested, each wrapping the one before.
 */
using System.Data;
using System.Collections.Generic;

namespace SysVulnCheck
{
    abstract class ResultObjectDecor : ResultObject
    {
        private ResultObject _resultToBeDecorated;

        public ResultObjectDecor(ResultObject resultToBeDecorated)
        {
            _resultToBeDecorated = resultToBeDecorated;
        }

        public virtual DataSet getResultDataSet()
        {
            return _resultToBeDecorated.getResultDataSet();
        }

        public virtual string getDescription()
        {
            return _resultToBeDecorated.getDescription();
        }

        /// <summary>
        /// Passes the target directory straight to the wrapped object.
        /// </summary>
        public virtual void dumpFiles(string target_dir)
        {
            _resultToBeDecorated.dumpFiles(target_dir);
        }

        public virtual string[] cmdArgs
        {
            get { return _resultToBeDecorated.cmdArgs; }
            set { _resultToBeDecorated.cmdArgs = value; }
        }

        /// <summary>
        /// Unlike the other members, this property is not virtual, so subclasses cannot change it.
        /// </summary>
        public List<string> necessaryApps
        {
            get { return _resultToBeDecorated.necessaryApps; }
            set { _resultToBeDecorated.necessaryApps = value; }
        }
    }
}
