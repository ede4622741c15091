/*
 * Runs netsh advfirewall twice, once for all firewall rules and once for the profile settings. It
 * turns the text output into two tables added to the wrapped result object's DataSet: Firewall,
 * with one row per rule, and FirewallStatus, with one row of domain, private and public states.
 * Both commands run before either output is parsed, and each parse has its own exception handler,
 * so a failing parse drops only its own table. Labels and values are matched against lists of
 * localized strings, and yes/no and on/off values are normalised to English, while unknown labels
 * are ignored and unknown values kept as they are.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace SysVulnCheck.Decorators
{
    class NetshAdvf : ResultObjectDecor
    {
        public NetshAdvf(ResultObject resultToBeDecorated) : base(resultToBeDecorated){}

        public override DataSet getResultDataSet()
        {
            DataSet resultDataSet = base.getResultDataSet();
            Trace.WriteLine("collectingFirewallInfo");
            Console.WriteLine("Running netsh advfirewall...");
            // The first call lists every rule and feeds parseNetsh; the second reports the
            // settings of each profile and feeds parseNetshProfiles.
            string rulesOutput = runNetsh("advfirewall firewall show rule name=all");
            string profilesOutput = runNetsh("advfirewall show allprofiles");
            DataTable firewallRules = null;
            DataTable firewallStatus = null;

            try
            {
                firewallRules = parseNetsh(rulesOutput);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: netsh: parseNetsh: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }

            try
            {
                firewallStatus = parseNetshProfiles(profilesOutput);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: netsh: parseNetsh 2: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }

            // A null table means its parse threw, so it is left out rather than added empty.
            if (firewallRules != null) { resultDataSet.Tables.Add(firewallRules); }
            if (firewallStatus != null) { resultDataSet.Tables.Add(firewallStatus); }
            return resultDataSet;
        }

        /// <summary>
        /// Starts netsh.exe from the Windows System32 folder with the given arguments, hidden and
        /// without the shell so its streams can be redirected, and returns its standard output. On
        /// a nonzero exit code the standard error text is traced together with the output and
        /// returned in its place, so the parsers receive that text instead.
        /// </summary>
        private string runNetsh(string arguments)
        {
            Process p = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();

            startInfo.Arguments = arguments;
            startInfo.FileName = Environment.GetEnvironmentVariable("windir") + "\\System32\\netsh.exe";
            startInfo.UseShellExecute = false;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            p.StartInfo = startInfo;
            p.Start();
            // get the output into a string
            StreamReader myStreamReader = p.StandardOutput;
            StreamReader myStreamReaderEr = p.StandardError;
            // myString will contain the output from the command
            string myString = myStreamReader.ReadToEnd();
            // Standard output is read to the end before WaitForExit, so the wait begins only once
            // netsh has closed its output; standard error is read only after the exit code is
            // known.
            p.WaitForExit();

            if(p.ExitCode != 0) { string errorString = myStreamReaderEr.ReadToEnd(); Trace.WriteLine("ERROR: netsh: " + errorString + myString); return errorString; }
            else return myString;
        }

        /// <summary>
        /// Builds the Firewall table from the rule listing, where each rule is a block of 'Label:
        /// value' lines ended by a blank line. Values are stored in the current_ fields as their
        /// labels are recognised, and a row is written when a following line has nothing before
        /// ':'. Lines without ':', such as dashed separators, change nothing.
        /// </summary>
        private DataTable parseNetsh(string output)
        {
            DataTable table = new DataTable("Firewall");
            table.Columns.Add("rule_name", typeof(string));
            table.Columns.Add("enabled", typeof(string));
            table.Columns.Add("direction", typeof(string));
            table.Columns.Add("profiles", typeof(string));
            table.Columns.Add("grouping", typeof(string));
            table.Columns.Add("local_ip", typeof(string));
            table.Columns.Add("remote_ip", typeof(string));
            table.Columns.Add("protocol", typeof(string));
            table.Columns.Add("local_port", typeof(string));
            table.Columns.Add("remote_port", typeof(string));
            table.Columns.Add("edge_traversal", typeof(string));
            table.Columns.Add("action", typeof(string));

            string[] lines = Regex.Split(output, "\r\n");
            string current_rule_name = "";
            string current_enabled = "";
            string current_direction = "";
            string current_profiles = "";
            string current_grouping = "";
            string current_local_ip = "";
            string current_remote_ip = "";
            string current_protocol = "";
            string current_local_port = "";
            string current_remote_port = "";
            string current_edge_traversal = "";
            string current_action = "";

            bool first_run = true;
            // Counts down so that only the first 12 keys met, recognised or not, are added to
            // debug_print, which is traced once after the loop to show the label spellings netsh
            // produced.
            int number_key_messages = 12;
            string debug_print = "FIREWALL TABLE KEYS: ";

            foreach (string l in lines)
            {

                // Splits at the first ':' only, so values that themselves contain colons, such as
                // IPv6 addresses, stay whole in parts[1].
                string[] parts = l.Split(new char[] { ':' }, 2);


                // A line with nothing before ':' (usually a blank line) closes a rule and adds a
                // row. The fields are then cleared, so a rule that lacks a key leaves it empty.
                if ((parts[0] == "") && (first_run == false))
                {
                    table.Rows.Add(current_rule_name, current_enabled, current_direction,
                        current_profiles, current_grouping, current_local_ip, current_remote_ip,
                        current_protocol, current_local_port, current_remote_port, current_edge_traversal, current_action);
                    current_rule_name = current_enabled = current_direction = current_profiles = current_grouping
                        = current_local_ip = current_remote_ip = current_protocol = current_local_port
                        = current_remote_port = current_edge_traversal = current_action = "";
                    first_run = true;
                }
                // first_run stops a row from being added until a "key: value" line follows the
                // last row, so extra blank lines add no duplicate rows.
                if (parts.Length > 1) { first_run = false; }

                if (parts.Length > 1)
                {
                    // Keys are trimmed before matching, and matching is exact and case-sensitive,
                    // so a label spelled in any way not listed is skipped and its column stays
                    // empty for that rule.
                    parts[0] = parts[0].Trim();
                    // Each label check stands alone rather than in an else-if chain, so a key
                    // matching no list simply falls through, and if a label repeats within one
                    // block the later value wins.
                    if (parts[0] == "Rule Name" || parts[0] == "Nombre de regla"
                       || parts[0] == "Nome regola" || parts[0] == "Имя правила"
                       || parts[0] == "Nom de la règle" || parts[0] == "Název pravidla"
                       || parts[0] == "Nazwa reguły" || parts[0] == "Kural Adı"
                       || parts[0] == "Nome da Regra" || parts[0] == "규칙 이름"
                       || parts[0] == "Szabály neve" || parts[0] == "规则名称"
                       || parts[0] == "Regelname" || parts[0] == "規則名稱"
                       || parts[0] == "Όνομα κανόνα") { current_rule_name = parts[1].Trim(); }
                    // Enabled and Edge traversal values pass through translate_yes_no, so the
                    // table holds Yes or No whatever language the labels were in.
                    if (parts[0] == "Enabled" || parts[0] == "Habilitada"
                        || parts[0] == "Attivata" || parts[0] == "Включен"
                        || parts[0] == "Activé" || parts[0] == "Povoleno"
                        || parts[0] == "Włączone" || parts[0] == "Etkin"
                        || parts[0] == "Habilitado" || parts[0] == "사용"
                        || parts[0] == "Engedélyezve" || parts[0] == "已启用"
                        || parts[0] == "Aktiviert" || parts[0] == "啟用"
                        || parts[0] == "Ενεργοποιημένο") { current_enabled = translate_yes_no(parts[1].Trim()); }
                    if (parts[0] == "Direction" || parts[0] == "Dirección"
                        || parts[0] == "Direzione" || parts[0] == "Направление"
                        || parts[0] == "Směr" || parts[0] == "Kierunek"
                        || parts[0] == "Yön" || parts[0] == "Direção"
                        || parts[0] == "방향" || parts[0] == "Irány"
                        || parts[0] == "方向" || parts[0] == "Richtung"
                        || parts[0] == "Κατεύθυνση") { current_direction = parts[1].Trim(); }
                    if (parts[0] == "Profiles" || parts[0] == "Perfiles"
                       || parts[0] == "Profili" || parts[0] == "Profily"
                       || parts[0] == "Profile" || parts[0] == "Profiller"
                       || parts[0] == "Perfis" || parts[0] == "프로필"
                       || parts[0] == "Profilok" || parts[0] == "配置文件"
                       || parts[0] == "設定檔"
                       || parts[0] == "Προφίλ") { current_profiles = parts[1].Trim(); }
                    if (parts[0] == "Grouping" || parts[0] == "Agrupamiento"
                        || parts[0] == "Raggruppamento" || parts[0] == "Группировка"
                        || parts[0] == "Groupement" || parts[0] == "Seskupení"
                        || parts[0] == "Grupowanie" || parts[0] == "Gruplandırma"
                        || parts[0] == "Agrupamento" || parts[0] == "그룹화"
                        || parts[0] == "Csoportosítás" || parts[0] == "分组"
                        || parts[0] == "Gruppierung" || parts[0] == "群組"
                        || parts[0] == "Ομαδοποίηση") { current_grouping = parts[1].Trim(); }
                    if (parts[0] == "LocalIP" || parts[0] == "Yerel IP"
                        || parts[0] == "本地 IP" || parts[0] == "Lokales IP") { current_local_ip = parts[1].Trim(); }
                    if (parts[0] == "RemoteIP" || parts[0] == "Удаленный IP-адрес"
                        || parts[0] == "Vzdálená IP adresa" || parts[0] == "Uzak IP"
                        || parts[0] == "远程 IP" || parts[0] == "Remote-IP") { current_remote_ip = parts[1].Trim(); }
                    if (parts[0] == "Protocol" || parts[0] == "Protocolo"
                        || parts[0] == "Protocollo" || parts[0] == "Протокол"
                        || parts[0] == "Protocole" || parts[0] == "Protokol"
                        || parts[0] == "Protokół" || parts[0] == "Protokoll"
                        || parts[0] == "协议" || parts[0] == "Protokoll"
                        || parts[0] == "通訊協定" || parts[0] == "Πρωτόκολλο") { current_protocol = parts[1].Trim(); }
                    if (parts[0] == "LocalPort" || parts[0] == "Локальный порт"
                        || parts[0] == "Místní port" || parts[0] == "Port lokalny"
                        || parts[0] == "Yerel Bağlantı Noktası" || parts[0] == "本地端口"
                        || parts[0] == "Lokaler Port" || parts[0] == "本機連接埠") { current_local_port = parts[1].Trim(); }
                    if (parts[0] == "RemotePort" || parts[0] == "Удаленный порт"
                        || parts[0] == "Vzdálený port" || parts[0] == "Port zdalny"
                        || parts[0] == "Uzak Bağlantı Noktası" || parts[0] == "远程端口"
                        || parts[0] == "Remoteport" || parts[0] == "遠端連接埠"
                        || parts[0] == "Απομακρυσμένη Θύρα") { current_remote_port = parts[1].Trim(); }
                    if (parts[0] == "Edge traversal" || parts[0] == "Cruce seguro del perímetro"
                        || parts[0] == "Attraversamento confini" || parts[0] == "Обход узлов"
                        || parts[0] == "Traversée latérale" || parts[0] == "Funkce Edge traversal"
                        || parts[0] == "Przechodzenie krawędzi" || parts[0] == "Kenar çapraz geçişi"
                        || parts[0] == "Travessia da borda" || parts[0] == "에지 통과"
                        || parts[0] == "Peremhálózat-átjárás" || parts[0] == "边缘遍历"
                        || parts[0] == "Edgeausnahme" || parts[0] == "邊緣周遊"
                        || parts[0] == "Αναγνώριση ακμών") { current_edge_traversal = translate_yes_no(parts[1].Trim()); }
                    if (parts[0] == "Action" || parts[0] == "Acción"
                        || parts[0] == "Azione" || parts[0] == "Действие"
                        || parts[0] == "Akce" || parts[0] == "Akcja"
                        || parts[0] == "Eylem" || parts[0] == "Ação"
                        || parts[0] == "작업" || parts[0] == "Művelet"
                        || parts[0] == "操作" || parts[0] == "Aktion"
                        || parts[0] == "動作" || parts[0] == "Ενέργεια") { current_action = parts[1].Trim(); }
                    if (number_key_messages > 0)
                    {
                        debug_print = debug_print + parts[0] + ", ";
                        number_key_messages = number_key_messages - 1;
                    }
                }
            }

            Trace.WriteLine(debug_print);

            return table;
        }

        /// <summary>
        /// Builds the one-row FirewallStatus table from the 'show allprofiles' output. Each line
        /// starting with ten dashes marks a profile section: the profile name is the text before
        /// ':' on the line directly above it, and the state is read from the line directly below
        /// it.
        /// </summary>
        private DataTable parseNetshProfiles(string output)
        {
            DataTable table = new DataTable("FirewallStatus");
            table.Columns.Add("domain", typeof(string));
            table.Columns.Add("private", typeof(string));
            table.Columns.Add("public", typeof(string));

            string[] lines = Regex.Split(output, "\r\n");
            string second_before_line = "";
            string line_before_line = "";

            // only aimed at domain, private, public
            List<string> profile_states = new List<string>();
            string debug_print = "FIREWALL TABLE KEYS 2: ";

            string[] all_three_states = new string[3];
            string[] state_parts;

            for (int i = 0; i < lines.Length; i++)
            {

                // second_before_line takes the previous line before line_before_line takes the
                // current one, so at a dashed line it holds the line directly above.
                second_before_line = line_before_line;
                line_before_line = lines[i];

                if (lines[i].StartsWith("----------"))
                {
                    all_three_states[0] = second_before_line.Split(new char[] { ':' })[0];

                    // The line after the dashes is split at its first space: 'State      ON' gives
                    // 'State' and '     ON', which trims to 'ON'.
                    state_parts = lines[i + 1].Split(new char[] { ' ' }, 2);
                    all_three_states[1] = state_parts[0];

                    all_three_states[2] = state_parts[1].Trim(); // ON/OFF
                    // Only the state goes into profile_states; the name and label held in
                    // all_three_states serve just the trace.
                    profile_states.Add(all_three_states[2]);

                    debug_print = debug_print + all_three_states[0] + ", " + all_three_states[1] + ", " + all_three_states[2] + "; ";

                }

            }

            Trace.WriteLine(debug_print);

            // Columns take the first three states in the order the sections appear, so the output
            // must list domain, private and public in that order; with fewer than three sections
            // this indexing throws and the caller drops the table.
            table.Rows.Add(translate(profile_states[0]), translate(profile_states[1]),
                translate(profile_states[2]));

            return table;
        }

        /// <summary>
        /// Maps localized on/off words to ON or OFF by exact, case-sensitive match against the two
        /// arrays, and returns any other string unchanged; for example 'AUS' gives 'OFF' and 'EIN'
        /// gives 'ON'.
        /// </summary>
        private string translate(string s)
        {
            string[] check_on = new string[] { "ON", "ACTIVAR", "ВКЛЮЧИТЬ", "WŁ", "Actif", "Ligado", "사용", "启用", "EIN", "開啟", "打开", "Ενεργό", "AÇIK" };
            string[] check_off = new string[] { "OFF", "DESACTIVAR", "ВЫКЛЮЧИТЬ", "WYŁ", "Inactif", "Desligado", "사용 안 함", "关闭", "AUS", "關閉", "KAPALI" };
            if (check_on.Contains(s)) { return "ON"; }
            else if (check_off.Contains(s)) { return "OFF"; }
            else return s;
        }

        /// <summary>
        /// Same scheme for yes/no words: 'Ja' gives 'Yes', 'Nein' gives 'No', and an unlisted word
        /// such as a lowercase 'yes' is returned as is.
        /// </summary>
        private string translate_yes_no(string s)
        {
            string[] check_yes = new string[] { "Yes", "Sí", "Да", "Oui", "Tak", "예", "Sì", "Sim", "Ja", "是", "Evet" };
            string[] check_no = new string[] { "No", "Нет", "Non", "Nie", "아니요", "Não", "Nein", "否", "Hayır" };
            if (check_yes.Contains(s)) { return "Yes"; }
            else if (check_no.Contains(s)) { return "No"; }
            else return s;
        }

        /// <summary>
        /// Appends this class's name to the wrapped object's description, so a chain of wrappers
        /// yields a comma-separated list of names.
        /// </summary>
        public override string getDescription()
        {
            return base.getDescription() + ", NetshAdvf";
        }

    }
}
