/*
 * Holds the reference tables behind the editor's hints and completions as private constant raw
 * string literals, one for each language or configuration dialect. The closing quotes set how much
 * indentation C# strips, so each line begins with its key. Keys are written the way CodeSense.cs
 * looks them up. Apache section tags keep their <, crontab shortcuts keep their @ and PHP
 * superglobals keep their $. Systemd directives carry their section before a dot, which keeps
 * Service.Type apart from Mount.Type. A MySQL key that starts with ! is inserted without " = ".
 */
namespace Remote.Editing;

// Reference texts for the editor's hints, as data. Each line is
// "key ## form ## explanation", optionally followed by "## values...".
public static partial class CodeSense
{

    // ---- Shell builtins and keywords --------------------------------------------------

    // The builtins' one-liners, in the owner's own words.
    private const string ShellWords = """
        if ## if COMMAND; then ...; fi ## Runs what stands between then and fi when COMMAND succeeds (status 0).
        then ## then ## What follows runs when the condition of the if or elif above held.
        else ## else ## What follows runs when no condition above held.
        elif ## elif COMMAND; then ## Another condition, tried when those above did not hold.
        fi ## fi ## Closes an if.
        for ## for NAME in WORDS; do ...; done ## Runs the lines up to done once for each word, with $NAME the word.
        while ## while COMMAND; do ...; done ## Runs the lines up to done for as long as COMMAND succeeds.
        until ## until COMMAND; do ...; done ## Runs the lines up to done until COMMAND succeeds.
        do ## do ## Opens the lines a for, while or until repeats.
        done ## done ## Closes a for, while or until.
        case ## case WORD in PATTERN) ...;; esac ## Runs the lines of the first PATTERN that WORD matches.
        esac ## esac ## Closes a case.
        in ## in ## The words of a for, or the patterns of a case, follow.
        function ## function NAME { ...; } ## Defines a function: $1, $2 ... are its arguments.
        return ## return [STATUS] ## Leaves the function, with a status (0: success).
        exit ## exit [STATUS] ## Ends the script, with a status (0: success).
        break ## break ## Leaves the loop.
        continue ## continue ## Goes on with the loop's next round.
        local ## local NAME=VALUE ## A variable of the function alone.
        export ## export NAME=VALUE ## A variable the programs started from here get too.
        readonly ## readonly NAME=VALUE ## A variable that cannot be given another value.
        declare ## declare [-a|-A|-i|-r] NAME ## Declares a variable: an array (-a), a map (-A), a number (-i).
        unset ## unset NAME ## Takes a variable or a function away.
        shift ## shift [N] ## Drops the first argument(s): $2 becomes $1.
        source ## source FILE ## Runs FILE in this shell, so that what it sets stays set.
        alias ## alias NAME='COMMAND' ## Another name for a command.
        set ## set -euo pipefail ## Options of the shell: -e stop at the first failure, -u an unset variable is an error, -x show each command. ## -e -u -x -o pipefail -euo
        trap ## trap 'COMMANDS' SIGNAL ## Runs COMMANDS when the shell gets SIGNAL (EXIT, INT, TERM, ERR). ## EXIT INT TERM ERR HUP
        eval ## eval TEXT ## Runs TEXT as a command.
        exec ## exec COMMAND ## Replaces the shell with COMMAND.
        true ## true ## Succeeds, always.
        false ## false ## Fails, always.
        """;

    // ---- Shell programs: the commands a system has --------------------------------------

    private const string ShellCommands = """
        echo ## echo [-n] [-e] TEXT... ## Writes its arguments. -n: no line end after them; -e: \n and \t mean what they say. ## -n -e
        printf ## printf FORMAT [ARGUMENTS] ## Writes ARGUMENTS as FORMAT says: %s a text, %d a number, \n a line end.
        read ## read [-r] [-p PROMPT] NAME... ## Reads a line into variables. -r: backslashes as they are; -s: unseen. ## -r -p -s -t -a
        test ## test EXPRESSION ## Succeeds when EXPRESSION holds; the same as [ EXPRESSION ]. ## -f -d -e -r -w -x -s -z -n -L -eq -ne -lt -le -gt -ge -nt -ot
        cd ## cd [DIRECTORY] ## Goes to DIRECTORY; without one, home; "cd -" back to where it was.
        pwd ## pwd ## Says the directory the shell is in.
        ls ## ls [-l] [-a] [-h] [PATH]... ## Lists a directory. -l: with sizes, owners and dates; -a: hidden ones too; -h: sizes in K, M, G. ## -l -a -la -lh -lah -R -t -S -d -1
        cat ## cat FILE... ## Writes the files one after the other.
        cp ## cp [-r] [-a] SOURCE... TARGET ## Copies. -r: directories with what is in them; -a: with owners, permissions and dates. ## -r -a -p -v -f -n -u
        mv ## mv SOURCE... TARGET ## Moves, or renames. ## -f -n -v
        rm ## rm [-r] [-f] PATH... ## Removes - for good. -r: directories with what is in them; -f: without asking. ## -r -f -rf -i -v
        mkdir ## mkdir [-p] DIRECTORY... ## Makes a directory. -p: and those above it, and no complaint when it is there. ## -p -m
        rmdir ## rmdir DIRECTORY... ## Removes an empty directory.
        touch ## touch FILE... ## Makes an empty file, or gives a file the time of now.
        chmod ## chmod [-R] MODE PATH... ## Sets permissions: 644, 755, u+x, go-w. -R: through everything inside. ## -R +x u+x g+w o-rwx 600 640 644 700 750 755
        chown ## chown [-R] OWNER[:GROUP] PATH... ## Sets the owner (and the group). -R: through everything inside. ## -R
        chgrp ## chgrp [-R] GROUP PATH... ## Sets the group. ## -R
        ln ## ln -s TARGET LINK ## Makes a link. -s: a symbolic one, which names its target. ## -s -f -sf -sfn
        grep ## grep [-r] [-i] [-n] PATTERN [PATH]... ## Writes the lines that match. -r: in everything under PATH; -i: whatever the case; -v: those that do not. ## -r -i -n -v -E -F -l -c -o -q -w -A -B -C
        sed ## sed [-i] 's/OLD/NEW/g' [FILE] ## Changes text line by line. -i: in the file itself. ## -i -n -e -E
        awk ## awk 'PROGRAM' [FILE] ## Works on fields: '{print $1}' writes the first of each line. ## -F -v
        cut ## cut -d DELIMITER -f FIELDS ## Writes chosen fields of each line. ## -d -f -c
        sort ## sort [-n] [-r] [-u] [FILE] ## Sorts lines. -n: as numbers; -r: backwards; -u: each once. ## -n -r -u -k -t -h
        uniq ## uniq [-c] ## Drops lines that repeat the one before. -c: counts them. ## -c -d -u
        head ## head [-n LINES] [FILE] ## The first lines. ## -n -c
        tail ## tail [-n LINES] [-f] [FILE] ## The last lines. -f: and what is added, as it comes. ## -n -f -F -c
        wc ## wc [-l] [FILE] ## Counts lines, words and bytes. ## -l -w -c
        find ## find PATH [-name PATTERN] [-type f|d] [-exec COMMAND {} \;] ## Looks through a directory tree for what matches. ## -name -iname -type -mtime -mmin -size -user -newer -maxdepth -exec -delete -print0
        xargs ## xargs [-0] COMMAND ## Runs COMMAND with what it reads as arguments. ## -0 -n -I -r -P
        tar ## tar -czf ARCHIVE PATH... | tar -xzf ARCHIVE [-C DIRECTORY] ## Packs (c) or unpacks (x) an archive; z: gzip, t: only lists it. ## -czf -xzf -tzf -cjf -xjf -C -v --exclude
        gzip ## gzip FILE ## Compresses FILE to FILE.gz. ## -d -k -9
        gunzip ## gunzip FILE.gz ## Uncompresses.
        zip ## zip -r ARCHIVE.zip PATH... ## Packs a zip archive. ## -r -q
        unzip ## unzip ARCHIVE.zip [-d DIRECTORY] ## Unpacks a zip archive. ## -d -o -q -l
        curl ## curl [-fsSL] [-o FILE] URL ## Fetches URL. -f: fail on an HTTP error; -sS: quiet but for errors; -L: follow redirects. ## -f -s -S -L -fsSL -o -O -X -H -d -u -k -I --retry
        wget ## wget [-q] [-O FILE] URL ## Downloads URL. ## -q -O -c
        ssh ## ssh [-p PORT] [USER@]HOST [COMMAND] ## A shell, or one command, on another computer. ## -p -i -o -L -R -N -T
        scp ## scp [-r] SOURCE [USER@]HOST:TARGET ## Copies over SSH. ## -r -P -i
        rsync ## rsync -a [--delete] SOURCE TARGET ## Makes TARGET like SOURCE, sending only what differs. -a: with owners, permissions and dates. ## -a -v -z -n --delete --exclude --progress -e
        sudo ## sudo [-u USER] COMMAND ## Runs COMMAND as root, or as USER. ## -u -i -s -E -n
        su ## su [-] [USER] ## Becomes another user (root, without a name).
        systemctl ## systemctl COMMAND [UNIT]... ## Starts, stops and asks about systemd's services. ## start stop restart reload status enable disable daemon-reload is-active is-enabled list-units list-timers mask unmask edit cat --now
        service ## service NAME start|stop|restart|status ## Starts and stops a service, the older way. ## start stop restart reload status
        journalctl ## journalctl [-u UNIT] [-f] [-n LINES] ## Reads systemd's log. -u: of one unit; -f: as it is written. ## -u -f -n -e -b -p -x --since --until
        apt ## apt COMMAND [PACKAGE]... ## Debian's and Ubuntu's packages. ## update upgrade full-upgrade install remove purge autoremove search show list -y
        apt-get ## apt-get COMMAND [PACKAGE]... ## Debian's and Ubuntu's packages, for scripts. ## update upgrade dist-upgrade install remove purge autoremove clean -y -qq
        dpkg ## dpkg -i PACKAGE.deb | dpkg -l ## Installs a package file; lists what is installed. ## -i -l -L -S -r
        yum ## yum COMMAND [PACKAGE]... ## Red Hat's packages. ## install remove update search info list -y
        dnf ## dnf COMMAND [PACKAGE]... ## Red Hat's and Fedora's packages. ## install remove upgrade search info list -y
        kill ## kill [-SIGNAL] PID... ## Sends a signal to a process: TERM asks it to end, KILL ends it, HUP often reloads. ## -TERM -KILL -HUP -USR1 -9 -15
        killall ## killall NAME ## Sends a signal to every process of that name.
        pkill ## pkill [-f] PATTERN ## Sends a signal to the processes that match. ## -f -u -HUP
        pgrep ## pgrep [-f] PATTERN ## Writes the ids of the processes that match. ## -f -u -l
        ps ## ps aux | ps -ef ## Lists processes. ## aux -ef -u
        df ## df -h ## How full each file system is. ## -h -T -i
        du ## du -sh PATH ## How much a directory holds. ## -sh -h -a --max-depth=1
        free ## free -h ## How much memory is used and free. ## -h -m
        mount ## mount [DEVICE DIRECTORY] ## Attaches a file system; without arguments lists them. ## -a -o -t
        umount ## umount DIRECTORY ## Detaches a file system.
        date ## date [+FORMAT] ## Says the time: +%Y-%m-%d, +%H:%M:%S, +%s for seconds since 1970. ## +%Y-%m-%d +%Y%m%d-%H%M%S +%s -u -d
        sleep ## sleep SECONDS ## Waits.
        basename ## basename PATH [SUFFIX] ## The last part of a path.
        dirname ## dirname PATH ## A path without its last part.
        realpath ## realpath PATH ## The whole path, links followed.
        mktemp ## mktemp [-d] ## Makes a temporary file (or, -d, directory) and says its name. ## -d
        tee ## tee [-a] FILE ## Writes what it reads to FILE and on. -a: adds to the file. ## -a
        tr ## tr SET1 SET2 ## Replaces characters: tr a-z A-Z. -d: removes them. ## -d -s
        which ## which NAME ## Where the program NAME is.
        command ## command -v NAME ## Whether there is a command NAME, and what it is. ## -v
        env ## env [NAME=VALUE] [COMMAND] ## Runs COMMAND with a changed environment; without one lists it.
        id ## id [-u] [USER] ## The numbers and groups of a user. ## -u -g -un -gn
        whoami ## whoami ## The user this runs as.
        hostname ## hostname [-f] ## The computer's name. ## -f -I
        uname ## uname -a ## What system this is. ## -a -r -m
        ip ## ip addr | ip route ## Shows and sets addresses and routes. ## addr route link neigh -4 -6 -br
        ss ## ss -tlnp ## Which ports are listened on, and by what. ## -tlnp -ulnp -s
        ping ## ping [-c COUNT] HOST ## Asks HOST whether it is there. ## -c -W
        crontab ## crontab -e | crontab -l ## Edits or lists the user's timetable. ## -l -e -r -u
        useradd ## useradd [-m] [-s SHELL] NAME ## Adds a user. -m: with a home directory. ## -m -s -G -r -d
        usermod ## usermod -aG GROUP USER ## Changes a user: -aG adds the user to a group. ## -aG -s -L -U
        groupadd ## groupadd NAME ## Adds a group.
        passwd ## passwd [USER] ## Sets a password.
        make ## make [TARGET] ## Builds what the Makefile says. ## -j -C -f install clean
        git ## git COMMAND ## The version control system. ## clone pull push fetch status add commit checkout switch branch merge rebase log diff stash reset tag remote
        docker ## docker COMMAND ## Containers. ## ps run exec build pull push logs stop start restart rm rmi images inspect compose system
        php ## php [-r CODE] [FILE] ## Runs PHP. -l: only checks a file's syntax. ## -r -l -v -m -i -S
        python3 ## python3 [FILE] ## Runs Python. ## -m -c -V
        node ## node [FILE] ## Runs JavaScript.
        npm ## npm COMMAND ## Node's packages. ## install ci run start test update
        composer ## composer COMMAND ## PHP's packages. ## install update require remove dump-autoload --no-dev
        mysql ## mysql [-u USER] [-p] [DATABASE] ## MySQL's command line. ## -u -p -h -e -P
        mysqldump ## mysqldump [-u USER] [-p] DATABASE > FILE.sql ## Writes a database as SQL. ## -u -p -h --single-transaction --all-databases
        psql ## psql [-U USER] [-d DATABASE] ## PostgreSQL's command line. ## -U -h -d -c -f
        nginx ## nginx -t | nginx -s reload ## -t checks the configuration; -s reload takes it into use. ## -t -T -s -v reload stop quit
        openssl ## openssl COMMAND ## Keys, certificates and checksums. ## req x509 genrsa s_client rand dgst enc
        certbot ## certbot certonly|renew ... ## Let's Encrypt certificates. ## certonly renew certificates --nginx --webroot -d --dry-run
        ufw ## ufw allow|deny PORT | ufw status ## Ubuntu's firewall. ## allow deny status enable disable delete reload
        logger ## logger [-t TAG] TEXT ## Writes a line to the system's log. ## -t -p
        stat ## stat PATH ## Everything the system keeps about a file. ## -c
        diff ## diff [-u] OLD NEW ## What differs between two files. ## -u -r -q
        less ## less FILE ## Shows a file a screen at a time.
        nano ## nano FILE ## A small editor.
        vi ## vi FILE ## The editor every Unix has.
        """;

    /// <summary>
    /// Bash's special and environment variables, keyed by the bare name after the $ (?, #, 0,
    /// HOME). Hint takes the word after a $ or { without that mark, because WordAt does not count $
    /// as part of a word. The form column shows how each variable is written in a script, with
    /// braces and an index for the arrays (${BASH_SOURCE[0]}). Only $0 and $1 have lines of their
    /// own; the text of the $1 line covers the later positional parameters. No line here has a
    /// fourth column.
    /// </summary>
    private const string ShellVariables = """
        ? ## $? ## The status of the last command: 0 when it succeeded.
        # ## $# ## How many arguments the script or function was given.
        @ ## "$@" ## All the arguments, each as it was given.
        * ## $* ## All the arguments, as one text.
        $ ## $$ ## The process id of this shell.
        ! ## $! ## The process id of the last command started in the background.
        0 ## $0 ## The name the script was started under.
        1 ## $1 ## The first argument ($2 the second, and so on).
        HOME ## $HOME ## The user's home directory.
        PATH ## $PATH ## The directories programs are looked for in.
        USER ## $USER ## The user's name.
        PWD ## $PWD ## The directory the shell is in.
        OLDPWD ## $OLDPWD ## The directory it was in before.
        SHELL ## $SHELL ## The user's own shell.
        HOSTNAME ## $HOSTNAME ## The computer's name.
        LANG ## $LANG ## The language and encoding programs are to use.
        TERM ## $TERM ## The kind of terminal.
        UID ## $UID ## The user's number (0: root).
        EUID ## $EUID ## The number of the user the shell acts as.
        RANDOM ## $RANDOM ## Another number from 0 to 32767 each time.
        IFS ## $IFS ## The characters words are split at.
        SECONDS ## $SECONDS ## How long the shell has run.
        LINENO ## $LINENO ## The line of the script that is running.
        BASH_SOURCE ## ${BASH_SOURCE[0]} ## The file this line is in.
        FUNCNAME ## ${FUNCNAME[0]} ## The function this line is in.
        PIPESTATUS ## ${PIPESTATUS[0]} ## The status of each command of the last pipeline.
        """;

    // ---- PHP functions (the library's functions, each in the owner's own words;
    // no manual text is shipped) ------------------------------------------------------

    private const string PhpFunctions = """
        strlen ## strlen(string $string): int ## The length of a string, in bytes.
        mb_strlen ## mb_strlen(string $string): int ## The length of a string, in characters.
        str_replace ## str_replace($search, $replace, $subject): string ## Replaces every $search in $subject.
        substr ## substr(string $string, int $offset, ?int $length = null): string ## A part of a string.
        mb_substr ## mb_substr(string $string, int $start, ?int $length = null): string ## A part of a string, counted in characters.
        strpos ## strpos(string $haystack, string $needle, int $offset = 0): int|false ## Where $needle first stands; false (not 0) when nowhere.
        stripos ## stripos(string $haystack, string $needle): int|false ## The same, whatever the case.
        strrpos ## strrpos(string $haystack, string $needle): int|false ## Where $needle last stands.
        str_contains ## str_contains(string $haystack, string $needle): bool ## Whether $needle is in $haystack.
        str_starts_with ## str_starts_with(string $haystack, string $needle): bool ## Whether $haystack starts with $needle.
        str_ends_with ## str_ends_with(string $haystack, string $needle): bool ## Whether $haystack ends with $needle.
        strtolower ## strtolower(string $string): string ## In small letters.
        strtoupper ## strtoupper(string $string): string ## In capitals.
        ucfirst ## ucfirst(string $string): string ## With its first letter a capital.
        trim ## trim(string $string, string $characters = " \n\r\t\v\0"): string ## Without the spaces at both ends.
        ltrim ## ltrim(string $string): string ## Without the spaces at its start.
        rtrim ## rtrim(string $string): string ## Without the spaces at its end.
        explode ## explode(string $separator, string $string, int $limit = PHP_INT_MAX): array ## Splits a string at $separator.
        implode ## implode(string $separator, array $array): string ## Joins an array's values with $separator between them.
        sprintf ## sprintf(string $format, mixed ...$values): string ## A text made as $format says: %s, %d, %05.2f.
        printf ## printf(string $format, mixed ...$values): int ## Writes a text made as $format says.
        number_format ## number_format(float $num, int $decimals = 0, ?string $decimal_separator = ".", ?string $thousands_separator = ","): string ## A number with its thousands grouped.
        htmlspecialchars ## htmlspecialchars(string $string, int $flags = ENT_QUOTES): string ## Makes &, <, > and quotes safe to put into HTML.
        strip_tags ## strip_tags(string $string): string ## Without its HTML tags.
        nl2br ## nl2br(string $string): string ## With <br> in front of each line end.
        str_pad ## str_pad(string $string, int $length, string $pad_string = " ", int $pad_type = STR_PAD_RIGHT): string ## Filled up to a length.
        str_repeat ## str_repeat(string $string, int $times): string ## The string so many times over.
        md5 ## md5(string $string): string ## The MD5 checksum, as 32 hex digits. Not for passwords.
        sha1 ## sha1(string $string): string ## The SHA-1 checksum. Not for passwords.
        hash ## hash(string $algo, string $data): string ## A checksum: hash('sha256', $data).
        password_hash ## password_hash(string $password, string|int|null $algo): string ## A password as it is to be stored: password_hash($p, PASSWORD_DEFAULT).
        password_verify ## password_verify(string $password, string $hash): bool ## Whether a password is the one that was stored.
        random_bytes ## random_bytes(int $length): string ## Bytes nobody can guess.
        bin2hex ## bin2hex(string $string): string ## Bytes as hex digits.
        base64_encode ## base64_encode(string $string): string ## Bytes as Base64 text.
        base64_decode ## base64_decode(string $string, bool $strict = false): string|false ## Base64 text as bytes.
        urlencode ## urlencode(string $string): string ## Safe to put into a URL's query.
        rawurlencode ## rawurlencode(string $string): string ## Safe to put into a URL's path.
        http_build_query ## http_build_query(array $data): string ## An array as a URL's query: a=1&b=2.
        parse_url ## parse_url(string $url, int $component = -1): array|string|int|false|null ## A URL's parts: scheme, host, path, query.
        json_encode ## json_encode(mixed $value, int $flags = 0): string|false ## A value as JSON.
        json_decode ## json_decode(string $json, ?bool $associative = null): mixed ## JSON as a value; with true, objects become arrays.
        serialize ## serialize(mixed $value): string ## A value as text, to be stored.
        unserialize ## unserialize(string $data): mixed ## The value a serialized text was made from. Never of text from outside.
        preg_match ## preg_match(string $pattern, string $subject, array &$matches = null): int|false ## Whether a regular expression matches; what it caught goes to $matches.
        preg_match_all ## preg_match_all(string $pattern, string $subject, array &$matches = null): int|false ## Every match of a regular expression.
        preg_replace ## preg_replace($pattern, $replacement, $subject): string|array|null ## Replaces what a regular expression matches.
        preg_split ## preg_split(string $pattern, string $subject): array|false ## Splits a string where a regular expression matches.
        count ## count(Countable|array $value): int ## How many elements an array has.
        in_array ## in_array(mixed $needle, array $haystack, bool $strict = false): bool ## Whether a value is in an array.
        array_key_exists ## array_key_exists($key, array $array): bool ## Whether an array has that key.
        array_keys ## array_keys(array $array): array ## An array's keys.
        array_values ## array_values(array $array): array ## An array's values, numbered from 0.
        array_merge ## array_merge(array ...$arrays): array ## Arrays put together.
        array_map ## array_map(?callable $callback, array $array): array ## Each value, changed by $callback.
        array_filter ## array_filter(array $array, ?callable $callback = null): array ## The values $callback says true of.
        array_reduce ## array_reduce(array $array, callable $callback, mixed $initial = null): mixed ## One value made of all of them.
        array_slice ## array_slice(array $array, int $offset, ?int $length = null): array ## A part of an array.
        array_search ## array_search(mixed $needle, array $haystack): int|string|false ## The key a value stands under; false when nowhere.
        array_unique ## array_unique(array $array): array ## Each value once.
        array_reverse ## array_reverse(array $array): array ## The other way round.
        array_column ## array_column(array $array, int|string|null $column_key): array ## One column of an array of rows.
        array_combine ## array_combine(array $keys, array $values): array ## An array of these keys with these values.
        array_diff ## array_diff(array $array, array ...$arrays): array ## The values of the first that are in none of the others.
        array_push ## array_push(array &$array, mixed ...$values): int ## Adds values at the end.
        array_pop ## array_pop(array &$array): mixed ## Takes the last value off.
        array_shift ## array_shift(array &$array): mixed ## Takes the first value off.
        array_sum ## array_sum(array $array): int|float ## The sum of the values.
        sort ## sort(array &$array): true ## Sorts an array, and numbers it anew.
        usort ## usort(array &$array, callable $callback): true ## Sorts with a comparison of your own.
        ksort ## ksort(array &$array): true ## Sorts by key.
        range ## range($start, $end, int|float $step = 1): array ## The numbers (or letters) from $start to $end.
        compact ## compact(string ...$names): array ## An array of the variables of those names.
        isset ## isset(mixed $var, mixed ...$vars): bool ## Whether a variable is set and not null.
        empty ## empty(mixed $var): bool ## Whether a variable is not set, or false, 0, "" or an empty array.
        is_array ## is_array(mixed $value): bool ## Whether it is an array.
        is_string ## is_string(mixed $value): bool ## Whether it is a string.
        is_numeric ## is_numeric(mixed $value): bool ## Whether it is a number, or a string that is one.
        is_null ## is_null(mixed $value): bool ## Whether it is null.
        intval ## intval(mixed $value, int $base = 10): int ## As a whole number.
        floatval ## floatval(mixed $value): float ## As a number with a fraction.
        strval ## strval(mixed $value): string ## As a string.
        var_dump ## var_dump(mixed ...$values): void ## Writes values with their types: for looking at them.
        print_r ## print_r(mixed $value, bool $return = false): string|true ## Writes a value so that it can be read.
        var_export ## var_export(mixed $value, bool $return = false): ?string ## A value as PHP code.
        abs ## abs(int|float $num): int|float ## Without its sign.
        ceil ## ceil(int|float $num): float ## The next whole number up.
        floor ## floor(int|float $num): float ## The next whole number down.
        round ## round(int|float $num, int $precision = 0): float ## Rounded.
        min ## min(mixed ...$values): mixed ## The smallest.
        max ## max(mixed ...$values): mixed ## The largest.
        random_int ## random_int(int $min, int $max): int ## A number nobody can guess, from $min to $max.
        date ## date(string $format, ?int $timestamp = null): string ## A time as text: date('Y-m-d H:i:s').
        time ## time(): int ## Now, as seconds since 1970.
        strtotime ## strtotime(string $datetime): int|false ## A written time ("tomorrow", "2026-10-11 12:00") as seconds since 1970.
        microtime ## microtime(bool $as_float = false): string|float ## Now, to the microsecond.
        date_default_timezone_set ## date_default_timezone_set(string $timezoneId): bool ## The time zone times are said in.
        file_get_contents ## file_get_contents(string $filename): string|false ## A whole file - or what a URL gives - as a string.
        file_put_contents ## file_put_contents(string $filename, mixed $data, int $flags = 0): int|false ## Writes a file; with FILE_APPEND adds to it.
        fopen ## fopen(string $filename, string $mode): resource|false ## Opens a file: 'r' to read, 'w' to write anew, 'a' to add.
        fclose ## fclose(resource $stream): bool ## Closes a file.
        fgets ## fgets(resource $stream, ?int $length = null): string|false ## The next line of a file.
        fwrite ## fwrite(resource $stream, string $data): int|false ## Writes to a file.
        feof ## feof(resource $stream): bool ## Whether a file is at its end.
        file ## file(string $filename, int $flags = 0): array|false ## A file as an array of its lines.
        file_exists ## file_exists(string $filename): bool ## Whether there is a file or directory of that name.
        is_file ## is_file(string $filename): bool ## Whether it is a file.
        is_dir ## is_dir(string $filename): bool ## Whether it is a directory.
        is_writable ## is_writable(string $filename): bool ## Whether it may be written.
        mkdir ## mkdir(string $directory, int $permissions = 0777, bool $recursive = false): bool ## Makes a directory.
        unlink ## unlink(string $filename): bool ## Removes a file.
        rename ## rename(string $from, string $to): bool ## Renames or moves a file.
        copy ## copy(string $from, string $to): bool ## Copies a file.
        filesize ## filesize(string $filename): int|false ## A file's size, in bytes.
        filemtime ## filemtime(string $filename): int|false ## When a file was last changed.
        basename ## basename(string $path, string $suffix = ""): string ## The last part of a path.
        dirname ## dirname(string $path, int $levels = 1): string ## A path without its last part.
        pathinfo ## pathinfo(string $path, int $flags = PATHINFO_ALL): array|string ## A path's parts: dirname, basename, extension, filename.
        realpath ## realpath(string $path): string|false ## The whole path, links followed; false when there is no such file.
        glob ## glob(string $pattern, int $flags = 0): array|false ## The paths that match a pattern: glob('*.txt').
        scandir ## scandir(string $directory): array|false ## What is in a directory.
        header ## header(string $header, bool $replace = true, int $response_code = 0): void ## Sends an HTTP header - before anything is written.
        http_response_code ## http_response_code(int $response_code = 0): int|bool ## Sets (or says) the status the page answers with.
        setcookie ## setcookie(string $name, string $value = "", array $options = []): bool ## Sends a cookie.
        session_start ## session_start(array $options = []): bool ## Starts the session, or takes it up again: $_SESSION is there afterwards.
        session_destroy ## session_destroy(): bool ## Ends the session.
        ob_start ## ob_start(): bool ## Keeps what is written from here on, instead of sending it.
        ob_get_clean ## ob_get_clean(): string|false ## What was kept since ob_start, which is then let go of.
        error_log ## error_log(string $message): bool ## Writes a line to the error log.
        error_reporting ## error_reporting(?int $error_level = null): int ## Which errors are reported: error_reporting(E_ALL).
        ini_set ## ini_set(string $option, string|int|float|bool|null $value): string|false ## Sets a setting of php.ini for this run.
        ini_get ## ini_get(string $option): string|false ## What a setting of php.ini is.
        getenv ## getenv(?string $name = null): string|array|false ## A variable of the environment.
        define ## define(string $constant_name, mixed $value): bool ## Makes a constant.
        defined ## defined(string $constant_name): bool ## Whether there is such a constant.
        function_exists ## function_exists(string $function): bool ## Whether there is such a function.
        class_exists ## class_exists(string $class): bool ## Whether there is such a class.
        method_exists ## method_exists($object_or_class, string $method): bool ## Whether a class has such a method.
        call_user_func ## call_user_func(callable $callback, mixed ...$args): mixed ## Calls a function that is named by a value.
        sleep ## sleep(int $seconds): int ## Waits.
        usleep ## usleep(int $microseconds): void ## Waits, for millionths of a second.
        uniqid ## uniqid(string $prefix = ""): string ## An id made from the time. Not a secret.
        exec ## exec(string $command, array &$output = null, int &$result_code = null): string|false ## Runs a program; its lines go to $output.
        shell_exec ## shell_exec(string $command): string|false|null ## Runs a command in a shell and gives what it wrote.
        escapeshellarg ## escapeshellarg(string $arg): string ## A text made one safe argument of a shell command.
        mail ## mail(string $to, string $subject, string $message, array|string $additional_headers = []): bool ## Hands a message to the server's mail program.
        filter_var ## filter_var(mixed $value, int $filter = FILTER_DEFAULT): mixed ## Checks a value: FILTER_VALIDATE_EMAIL, FILTER_VALIDATE_INT, FILTER_VALIDATE_URL.
        spl_autoload_register ## spl_autoload_register(?callable $callback = null): bool ## Names what loads a class when it is first used.
        curl_init ## curl_init(?string $url = null): CurlHandle|false ## Starts a request to a URL.
        curl_setopt ## curl_setopt(CurlHandle $handle, int $option, mixed $value): bool ## Sets an option of a request: CURLOPT_RETURNTRANSFER, CURLOPT_POSTFIELDS.
        curl_exec ## curl_exec(CurlHandle $handle): string|bool ## Makes the request.
        curl_close ## curl_close(CurlHandle $handle): void ## Ends a request.
        """;

    /// <summary>
    /// PHP's keywords and language constructs, kept apart from the library functions above. The
    /// form column here is a whole snippet rather than a signature, so the hint shows how the
    /// construct is written, as in foreach ($array as $key =&gt; $value) { }. None of these lines
    /// has a fourth column of values.
    /// </summary>
    private const string PhpWords = """
        foreach ## foreach ($array as $key => $value) { } ## Runs the block once for each element of an array.
        function ## function name($arguments): type { } ## Defines a function.
        fn ## fn($x) => $x * 2 ## A function of one expression, which sees the variables around it.
        class ## class Name extends Parent implements Interface { } ## Defines a class.
        match ## match ($value) { 1, 2 => 'a', default => 'b' } ## The result of the first arm $value is identical to.
        try ## try { } catch (Exception $e) { } finally { } ## Runs a block, and catches what it throws.
        require ## require 'file.php'; ## Runs another file here; a file that is not there is a fatal error.
        require_once ## require_once 'file.php'; ## The same, unless the file was run already.
        include ## include 'file.php'; ## Runs another file here; a file that is not there is only a warning.
        namespace ## namespace App\Models; ## The namespace the file's classes and functions are in.
        use ## use App\Models\User; ## Brings a class of another namespace in under its short name.
        echo ## echo $a, $b; ## Writes its values.
        """;

    /// <summary>
    /// PHP's superglobals and $this. Unlike the shell and nginx variable tables, each key keeps its
    /// leading $. Hint takes the word under the caret without the $ and puts one back in front
    /// before looking it up. The form column shows a typical access with an example key, as in
    /// $_SERVER['REQUEST_METHOD']. The explanation of $_SERVER names further keys it holds. No line
    /// has a values column.
    /// </summary>
    private const string PhpVariables = """
        $this ## $this ## The object the method was called on.
        $_GET ## $_GET['name'] ## What the URL's query has.
        $_POST ## $_POST['name'] ## What a form sent.
        $_SERVER ## $_SERVER['REQUEST_METHOD'] ## About the request and the server: REQUEST_URI, HTTP_HOST, REMOTE_ADDR, DOCUMENT_ROOT.
        $_SESSION ## $_SESSION['name'] ## What is kept for this visitor, once session_start() was called.
        $_COOKIE ## $_COOKIE['name'] ## The cookies the browser sent.
        $_FILES ## $_FILES['field']['tmp_name'] ## The files a form uploaded.
        $_REQUEST ## $_REQUEST['name'] ## $_GET, $_POST and $_COOKIE together.
        $_ENV ## $_ENV['NAME'] ## The environment's variables.
        $GLOBALS ## $GLOBALS['name'] ## Every global variable.
        """;

    // ---- nginx: the words nginx's own configuration takes -----------------------------

    // The owner's own words; man pages aren't shipped.
    private const string NginxWords = """
        user ## user USER [GROUP]; ## Whom the worker processes run as.
        worker_processes ## worker_processes NUMBER | auto; ## How many worker processes: auto is one per core. ## auto
        worker_connections ## worker_connections NUMBER; ## How many connections one worker holds at once (in events { }).
        worker_rlimit_nofile ## worker_rlimit_nofile NUMBER; ## How many files a worker may have open.
        pid ## pid FILE; ## Where the main process writes its id.
        events ## events { } ## Settings of how connections are handled.
        http ## http { } ## Everything about HTTP: the servers are inside.
        server ## server { } ## One site: what it listens on, its names, its locations.
        upstream ## upstream NAME { server ADDRESS; } ## A group of servers to pass requests to.
        listen ## listen [ADDRESS:]PORT [ssl] [default_server]; ## What the server listens on. ## ssl default_server http2 reuseport
        server_name ## server_name NAME...; ## The host names this server answers for; _ matches none.
        root ## root DIRECTORY; ## Where the files of the site are.
        alias ## alias DIRECTORY; ## In a location: this directory stands in place of the location's path.
        index ## index FILE...; ## The file shown for a directory.
        location ## location [= | ~ | ~* | ^~] PATH { } ## Settings for the requests whose path matches: = exactly, ~ a regular expression, ~* whatever the case.
        try_files ## try_files FILE... FALLBACK; ## The first of the files that is there is served; else the fallback (a path, or =404).
        return ## return CODE [TEXT | URL]; ## Answers at once: return 301 https://$host$request_uri;
        rewrite ## rewrite REGEX REPLACEMENT [last | break | redirect | permanent]; ## Changes the request's path. ## last break redirect permanent
        error_page ## error_page CODE... [=RESPONSE] PATH; ## The page shown for an error.
        access_log ## access_log FILE [FORMAT] | off; ## Where requests are logged. ## off
        error_log ## error_log FILE [LEVEL]; ## Where errors are logged: debug, info, notice, warn, error, crit. ## debug info notice warn error crit
        log_format ## log_format NAME 'FORMAT'; ## A format for access_log.
        include ## include FILE | PATTERN; ## Reads another file here: include snippets/*.conf;
        proxy_pass ## proxy_pass URL; ## Passes the request to another server: proxy_pass http://127.0.0.1:8080;
        proxy_set_header ## proxy_set_header NAME VALUE; ## A header for the server the request is passed to: Host $host; X-Real-IP $remote_addr;
        proxy_http_version ## proxy_http_version 1.0 | 1.1; ## The HTTP version towards the other server (1.1 for WebSocket and keep-alive). ## 1.1 1.0
        proxy_read_timeout ## proxy_read_timeout TIME; ## How long the other server may stay silent (60s).
        proxy_connect_timeout ## proxy_connect_timeout TIME; ## How long connecting to the other server may take.
        proxy_buffering ## proxy_buffering on | off; ## Whether the other server's answer is taken whole before it is sent on. ## on off
        proxy_redirect ## proxy_redirect default | off | FROM TO; ## Changes the Location header of the other server's answers. ## default off
        proxy_cache ## proxy_cache ZONE | off; ## Keeps the other server's answers. ## off
        fastcgi_pass ## fastcgi_pass ADDRESS; ## Passes the request to a FastCGI server: unix:/run/php/php8.3-fpm.sock;
        fastcgi_param ## fastcgi_param NAME VALUE; ## Something the FastCGI server is told: SCRIPT_FILENAME $document_root$fastcgi_script_name;
        fastcgi_index ## fastcgi_index FILE; ## The file added to a path that ends in / (index.php).
        fastcgi_split_path_info ## fastcgi_split_path_info REGEX; ## Splits a path into the script and what follows it.
        fastcgi_read_timeout ## fastcgi_read_timeout TIME; ## How long the FastCGI server may stay silent.
        ssl_certificate ## ssl_certificate FILE; ## The certificate, with its chain (fullchain.pem).
        ssl_certificate_key ## ssl_certificate_key FILE; ## The certificate's private key.
        ssl_protocols ## ssl_protocols TLSv1.2 TLSv1.3; ## The TLS versions taken. ## TLSv1.2 TLSv1.3
        ssl_ciphers ## ssl_ciphers CIPHERS; ## The ciphers taken.
        ssl_prefer_server_ciphers ## ssl_prefer_server_ciphers on | off; ## Whether the server's order of ciphers counts over the client's. ## on off
        ssl_session_cache ## ssl_session_cache shared:NAME:SIZE; ## Keeps TLS sessions, so that they are taken up again cheaply.
        ssl_session_timeout ## ssl_session_timeout TIME; ## How long a TLS session can be taken up again.
        ssl_dhparam ## ssl_dhparam FILE; ## Diffie-Hellman parameters.
        ssl_stapling ## ssl_stapling on | off; ## Whether the certificate's validity is sent along (OCSP stapling). ## on off
        add_header ## add_header NAME VALUE [always]; ## A header for the answer. ## always
        expires ## expires TIME | max | off; ## How long browsers may keep the answer. ## max off epoch
        gzip ## gzip on | off; ## Whether answers are compressed. ## on off
        gzip_types ## gzip_types MIME-TYPE...; ## Which kinds of answer are compressed, besides text/html.
        gzip_min_length ## gzip_min_length BYTES; ## Answers shorter than this are not compressed.
        gzip_comp_level ## gzip_comp_level 1-9; ## How hard to compress.
        gzip_vary ## gzip_vary on | off; ## Whether "Vary: Accept-Encoding" is sent. ## on off
        client_max_body_size ## client_max_body_size SIZE; ## The largest request body - an upload - that is taken (1m; 0: any).
        client_body_timeout ## client_body_timeout TIME; ## How long a client may pause while sending a body.
        keepalive_timeout ## keepalive_timeout TIME; ## How long an idle connection is kept open.
        sendfile ## sendfile on | off; ## Whether files are sent by the kernel itself. ## on off
        tcp_nopush ## tcp_nopush on | off; ## Whether headers and the start of a file go out in one packet. ## on off
        tcp_nodelay ## tcp_nodelay on | off; ## Whether small packets are sent at once. ## on off
        types_hash_max_size ## types_hash_max_size SIZE; ## The size of the table of MIME types.
        server_tokens ## server_tokens on | off; ## Whether nginx says its version in answers and error pages. ## on off
        default_type ## default_type MIME-TYPE; ## The type of a file whose extension says nothing.
        autoindex ## autoindex on | off; ## Whether a directory without an index is listed. ## on off
        allow ## allow ADDRESS | CIDR | all; ## Lets these addresses in. ## all
        deny ## deny ADDRESS | CIDR | all; ## Keeps these addresses out. ## all
        auth_basic ## auth_basic "REALM" | off; ## Asks for a name and password. ## off
        auth_basic_user_file ## auth_basic_user_file FILE; ## The file of names and passwords (htpasswd).
        limit_req_zone ## limit_req_zone KEY zone=NAME:SIZE rate=RATE; ## A measure of requests by key: $binary_remote_addr zone=one:10m rate=10r/s;
        limit_req ## limit_req zone=NAME [burst=NUMBER] [nodelay]; ## Limits requests by that measure.
        set ## set $VARIABLE VALUE; ## Gives a variable a value.
        if ## if (CONDITION) { } ## Settings for the requests the condition holds for. Best kept to return and rewrite.
        map ## map $SOURCE $VARIABLE { VALUE RESULT; default RESULT; } ## A variable whose value depends on another's.
        charset ## charset CHARSET | off; ## The charset said in Content-Type. ## utf-8 off
        resolver ## resolver ADDRESS... [valid=TIME]; ## The name servers names are looked up with.
        internal ## internal; ## The location is only reached from inside (error_page, try_files, X-Accel-Redirect).
        stub_status ## stub_status; ## Answers with nginx's own counts of connections and requests.
        http2 ## http2 on | off; ## Whether HTTP/2 is spoken. ## on off
        open_file_cache ## open_file_cache max=NUMBER [inactive=TIME] | off; ## Keeps what is known of files that are served often. ## off
        """;

    // nginx's $variables.
    private const string NginxVariables = """
        uri ## $uri ## The request's path, as it is now (after rewrites), without the query.
        request_uri ## $request_uri ## The path and query as the client sent them.
        args ## $args ## The query.
        is_args ## $is_args ## "?" when there is a query, else nothing.
        query_string ## $query_string ## The query (the same as $args).
        host ## $host ## The host name of the request.
        http_host ## $http_host ## The Host header, as sent.
        server_name ## $server_name ## The name of the server that took the request.
        server_port ## $server_port ## The port the request came in on.
        scheme ## $scheme ## http or https.
        remote_addr ## $remote_addr ## The client's address.
        binary_remote_addr ## $binary_remote_addr ## The client's address in its short form: the key for limits.
        request_method ## $request_method ## GET, POST, ...
        request_filename ## $request_filename ## The file the request leads to.
        document_root ## $document_root ## The root (or alias) in force.
        realpath_root ## $realpath_root ## The root, links followed.
        fastcgi_script_name ## $fastcgi_script_name ## The path of the script.
        fastcgi_path_info ## $fastcgi_path_info ## What follows the script in the path.
        proxy_add_x_forwarded_for ## $proxy_add_x_forwarded_for ## The X-Forwarded-For header with the client's address added.
        http_upgrade ## $http_upgrade ## The Upgrade header (WebSocket).
        http_user_agent ## $http_user_agent ## The User-Agent header.
        http_referer ## $http_referer ## The Referer header.
        http_x_forwarded_proto ## $http_x_forwarded_proto ## The X-Forwarded-Proto header.
        status ## $status ## The status of the answer.
        body_bytes_sent ## $body_bytes_sent ## How many bytes of body were sent.
        request_time ## $request_time ## How long the request took, in seconds.
        upstream_response_time ## $upstream_response_time ## How long the other server took.
        content_type ## $content_type ## The Content-Type header.
        content_length ## $content_length ## The Content-Length header.
        """;

    // ---- Apache httpd: the words its own configuration takes ----------------------------

    // The owner's own words; httpd.conf(5) is a manual, not shipped.
    private const string ApacheWords = """
        ServerName ## ServerName HOST[:PORT] ## The name the site answers to.
        ServerAlias ## ServerAlias HOST... ## More names of the site.
        ServerAdmin ## ServerAdmin ADDRESS ## The address shown on error pages.
        DocumentRoot ## DocumentRoot DIRECTORY ## Where the files of the site are.
        DirectoryIndex ## DirectoryIndex FILE... ## The file shown for a directory.
        Listen ## Listen [ADDRESS:]PORT ## What the server listens on.
        ErrorLog ## ErrorLog FILE ## Where errors are logged.
        CustomLog ## CustomLog FILE FORMAT ## Where requests are logged: CustomLog ${APACHE_LOG_DIR}/access.log combined ## combined common
        LogLevel ## LogLevel LEVEL ## How much is logged. ## debug info notice warn error crit
        <VirtualHost ## <VirtualHost ADDRESS:PORT> ... </VirtualHost> ## One site.
        <Directory ## <Directory PATH> ... </Directory> ## Settings for a directory and what is in it.
        <Location ## <Location URL-PATH> ... </Location> ## Settings for the requests under a path.
        <Files ## <Files NAME> ... </Files> ## Settings for files of a name.
        <FilesMatch ## <FilesMatch REGEX> ... </FilesMatch> ## Settings for files whose name matches.
        <IfModule ## <IfModule MODULE> ... </IfModule> ## Settings that count when a module is loaded.
        Options ## Options [+|-]OPTION... ## What is allowed in a directory. ## Indexes FollowSymLinks MultiViews ExecCGI None All -Indexes +FollowSymLinks
        AllowOverride ## AllowOverride All | None | TYPE... ## What .htaccess files may set. ## All None AuthConfig FileInfo Indexes Limit Options
        Require ## Require all granted | all denied | ip ADDRESS | valid-user ## Who is let in. ## all granted denied ip valid-user user group host local
        RewriteEngine ## RewriteEngine On | Off ## Whether rewriting is done. ## On Off
        RewriteCond ## RewriteCond TEST PATTERN [FLAGS] ## A condition for the RewriteRule that follows: %{REQUEST_FILENAME} !-f
        RewriteRule ## RewriteRule PATTERN SUBSTITUTION [FLAGS] ## Changes the request's path: ^(.*)$ index.php [QSA,L]
        RewriteBase ## RewriteBase URL-PATH ## The path rewrites in a directory are counted from.
        Redirect ## Redirect [STATUS] URL-PATH URL ## Sends the browser elsewhere. ## permanent temp 301 302
        RedirectMatch ## RedirectMatch [STATUS] REGEX URL ## The same, by a regular expression.
        Alias ## Alias URL-PATH DIRECTORY ## A path that leads to a directory outside the root.
        ProxyPass ## ProxyPass PATH URL ## Passes requests under PATH to another server.
        ProxyPassReverse ## ProxyPassReverse PATH URL ## Sets the other server's redirects right.
        ProxyPreserveHost ## ProxyPreserveHost On | Off ## Whether the other server gets the Host header as it came. ## On Off
        SSLEngine ## SSLEngine on | off ## Whether the site speaks TLS. ## on off
        SSLCertificateFile ## SSLCertificateFile FILE ## The certificate.
        SSLCertificateKeyFile ## SSLCertificateKeyFile FILE ## The certificate's private key.
        SSLCertificateChainFile ## SSLCertificateChainFile FILE ## The certificates between this one and the root.
        SSLProtocol ## SSLProtocol [+|-]PROTOCOL... ## The TLS versions taken: all -SSLv3 -TLSv1 -TLSv1.1
        Header ## Header [always] set | append | unset NAME [VALUE] ## Changes a header of the answer. ## set append unset always
        SetEnv ## SetEnv NAME VALUE ## A variable for scripts.
        ErrorDocument ## ErrorDocument CODE PATH | TEXT ## What is shown for an error.
        AddType ## AddType MIME-TYPE EXTENSION... ## The type of files of an extension.
        AddHandler ## AddHandler HANDLER EXTENSION... ## What deals with files of an extension.
        Include ## Include FILE | PATTERN ## Reads another file here; one that is not there is an error.
        IncludeOptional ## IncludeOptional FILE | PATTERN ## Reads another file here, if there is one.
        LoadModule ## LoadModule NAME FILE ## Loads a module.
        KeepAlive ## KeepAlive On | Off ## Whether a connection serves more than one request. ## On Off
        Timeout ## Timeout SECONDS ## How long the server waits for a client.
        AuthType ## AuthType Basic | Digest ## How a name and password are asked for. ## Basic Digest
        AuthName ## AuthName "REALM" ## What the browser says it is asking for.
        AuthUserFile ## AuthUserFile FILE ## The file of names and passwords (htpasswd).
        php_value ## php_value NAME VALUE ## A setting of php.ini for this site (mod_php).
        php_flag ## php_flag NAME on | off ## A setting of php.ini that is on or off. ## on off
        ServerTokens ## ServerTokens Prod | Major | Minor | Min | OS | Full ## How much the server says of itself. ## Prod Major Minor Min OS Full
        ServerSignature ## ServerSignature On | Off | EMail ## Whether error pages are signed with the server's name. ## On Off EMail
        """;

    // ---- sshd_config: what the SSH server is told ---------------------------------------

    // The owner's own words; sshd_config(5) is a manual, not shipped.
    private const string SshdWords = """
        Port ## Port NUMBER ## The port the server listens on (22).
        ListenAddress ## ListenAddress ADDRESS[:PORT] ## The address it listens on.
        AddressFamily ## AddressFamily any | inet | inet6 ## IPv4, IPv6 or both. ## any inet inet6
        PermitRootLogin ## PermitRootLogin yes | prohibit-password | forced-commands-only | no ## Whether root may sign in: prohibit-password lets root in with a key only. ## yes prohibit-password forced-commands-only no
        PasswordAuthentication ## PasswordAuthentication yes | no ## Whether passwords are taken. ## yes no
        PubkeyAuthentication ## PubkeyAuthentication yes | no ## Whether keys are taken. ## yes no
        KbdInteractiveAuthentication ## KbdInteractiveAuthentication yes | no ## Whether the server may ask questions of its own (one-time codes). ## yes no
        ChallengeResponseAuthentication ## ChallengeResponseAuthentication yes | no ## The older name of KbdInteractiveAuthentication. ## yes no
        AuthenticationMethods ## AuthenticationMethods LIST... ## What has to succeed: publickey,keyboard-interactive is a key and then a code. ## publickey password keyboard-interactive publickey,keyboard-interactive
        UsePAM ## UsePAM yes | no ## Whether the system's PAM is used. ## yes no
        AuthorizedKeysFile ## AuthorizedKeysFile FILE... ## Where a user's keys are (.ssh/authorized_keys).
        PermitEmptyPasswords ## PermitEmptyPasswords yes | no ## Whether an account without a password may sign in. ## yes no
        AllowUsers ## AllowUsers USER... ## Only these users may sign in.
        AllowGroups ## AllowGroups GROUP... ## Only users of these groups may sign in.
        DenyUsers ## DenyUsers USER... ## These users may not sign in.
        DenyGroups ## DenyGroups GROUP... ## Users of these groups may not sign in.
        MaxAuthTries ## MaxAuthTries NUMBER ## How many attempts a connection has (6).
        MaxSessions ## MaxSessions NUMBER ## How many sessions one connection carries (10).
        LoginGraceTime ## LoginGraceTime TIME ## How long signing in may take (2m).
        ClientAliveInterval ## ClientAliveInterval SECONDS ## After so much silence the client is asked whether it is there (0: never).
        ClientAliveCountMax ## ClientAliveCountMax NUMBER ## After so many unanswered questions the connection is closed.
        TCPKeepAlive ## TCPKeepAlive yes | no ## Whether TCP's own keep-alive is used. ## yes no
        X11Forwarding ## X11Forwarding yes | no ## Whether X11 windows are carried. ## yes no
        AllowTcpForwarding ## AllowTcpForwarding yes | no | local | remote ## Whether tunnels are allowed. ## yes no local remote
        AllowAgentForwarding ## AllowAgentForwarding yes | no ## Whether the agent is carried along. ## yes no
        GatewayPorts ## GatewayPorts yes | no | clientspecified ## Whether others may reach forwarded ports. ## yes no clientspecified
        PermitTunnel ## PermitTunnel yes | no | point-to-point | ethernet ## Whether tun devices are forwarded. ## yes no point-to-point ethernet
        PrintMotd ## PrintMotd yes | no ## Whether the message of the day is shown. ## yes no
        Banner ## Banner FILE | none ## A text shown before signing in. ## none
        Subsystem ## Subsystem NAME COMMAND ## A service by name: Subsystem sftp internal-sftp
        Match ## Match User|Group|Address|Host PATTERN ## The lines that follow count only for these connections. ## User Group Address Host LocalPort all
        ChrootDirectory ## ChrootDirectory DIRECTORY ## Shuts the user into a directory (it must be root's).
        ForceCommand ## ForceCommand COMMAND ## Runs this, whatever was asked for: ForceCommand internal-sftp
        HostKey ## HostKey FILE ## A private key the server shows itself with.
        LogLevel ## LogLevel LEVEL ## How much is logged. ## QUIET FATAL ERROR INFO VERBOSE DEBUG
        SyslogFacility ## SyslogFacility AUTH | AUTHPRIV ## Under what the log is filed. ## AUTH AUTHPRIV
        UseDNS ## UseDNS yes | no ## Whether the client's name is looked up. ## yes no
        StrictModes ## StrictModes yes | no ## Whether the permissions of the user's files are checked before a key is taken. ## yes no
        Ciphers ## Ciphers LIST ## The ciphers taken.
        MACs ## MACs LIST ## The MACs taken.
        KexAlgorithms ## KexAlgorithms LIST ## The key exchanges taken.
        AcceptEnv ## AcceptEnv NAME... ## The variables a client may send.
        PermitUserEnvironment ## PermitUserEnvironment yes | no ## Whether ~/.ssh/environment is read. ## yes no
        Compression ## Compression yes | no ## Whether compression is allowed. ## yes no
        Include ## Include FILE... ## Reads other files here.
        """;

    // ---- ssh_config (the client, ~/.ssh/config and /etc/ssh/ssh_config) ------------------

    // The owner's own words; ssh_config(5) is a manual, not shipped.
    private const string SshWords = """
        Host ## Host PATTERN... ## The lines that follow count for these hosts.
        HostName ## HostName NAME ## The real name or address to connect to.
        User ## User NAME ## The user to sign in as.
        Port ## Port NUMBER ## The port.
        IdentityFile ## IdentityFile FILE ## The private key to sign in with.
        IdentitiesOnly ## IdentitiesOnly yes | no ## Only the keys named here are offered. ## yes no
        ProxyJump ## ProxyJump [USER@]HOST[:PORT] ## Goes through another host first.
        ProxyCommand ## ProxyCommand COMMAND ## A command that makes the connection.
        ForwardAgent ## ForwardAgent yes | no ## Whether the agent goes along. ## yes no
        LocalForward ## LocalForward [ADDRESS:]PORT HOST:PORT ## A port here that leads to HOST:PORT there.
        RemoteForward ## RemoteForward [ADDRESS:]PORT HOST:PORT ## A port there that leads to HOST:PORT here.
        DynamicForward ## DynamicForward [ADDRESS:]PORT ## A SOCKS proxy here.
        ServerAliveInterval ## ServerAliveInterval SECONDS ## After so much silence the server is asked whether it is there.
        ServerAliveCountMax ## ServerAliveCountMax NUMBER ## After so many unanswered questions the connection is given up.
        StrictHostKeyChecking ## StrictHostKeyChecking yes | accept-new | no | ask ## What is done with a host key that is not known. ## yes accept-new no ask
        UserKnownHostsFile ## UserKnownHostsFile FILE ## Where known host keys are kept.
        Compression ## Compression yes | no ## Whether to compress. ## yes no
        ControlMaster ## ControlMaster auto | yes | no ## Whether further sessions share one connection. ## auto yes no
        ControlPath ## ControlPath FILE ## The socket shared connections meet at.
        ControlPersist ## ControlPersist TIME | yes | no ## How long the shared connection stays after its last session.
        AddKeysToAgent ## AddKeysToAgent yes | no | ask | confirm ## Whether a key that is used is given to the agent. ## yes no ask confirm
        PreferredAuthentications ## PreferredAuthentications LIST ## The ways to sign in, in order.
        ConnectTimeout ## ConnectTimeout SECONDS ## How long connecting may take.
        LogLevel ## LogLevel LEVEL ## How much is said. ## QUIET FATAL ERROR INFO VERBOSE DEBUG
        Include ## Include FILE... ## Reads other files here.
        """;

    // ---- crontab (a user's timetable; also what /etc/cron.d speaks - words only) ----

    // The owner's own words; man 5 crontab is not shipped.
    private const string CronWords = """
        @reboot ## @reboot COMMAND ## Runs once, when the system starts.
        @hourly ## @hourly COMMAND ## Runs every hour, on the hour.
        @daily ## @daily COMMAND ## Runs every day at midnight.
        @weekly ## @weekly COMMAND ## Runs every Sunday at midnight.
        @monthly ## @monthly COMMAND ## Runs on the first of every month at midnight.
        @yearly ## @yearly COMMAND ## Runs on the first of January at midnight.
        MAILTO ## MAILTO=ADDRESS ## Whom what the commands write is mailed to (empty: nobody).
        PATH ## PATH=DIRECTORIES ## Where the commands are looked for.
        SHELL ## SHELL=/bin/bash ## The shell the commands are run by.
        """;

    // ---- systemd unit files: the directives they are written in --------------------

    // The owner's own words; man 5 systemd.service is not shipped.
    private const string SystemdWords = """
        Unit.Description ## Description=TEXT ## What the unit is, in a few words.
        Unit.Documentation ## Documentation=URL... ## Where it is written about.
        Unit.After ## After=UNIT... ## Started only after these (network-online.target, mysql.service). ## network.target network-online.target multi-user.target
        Unit.Before ## Before=UNIT... ## Started before these.
        Unit.Requires ## Requires=UNIT... ## Needs these: they are started with it, and it stops when one of them fails.
        Unit.Wants ## Wants=UNIT... ## Would like these: they are started with it, and it goes on without them. ## network-online.target
        Unit.BindsTo ## BindsTo=UNIT... ## Like Requires, and it stops when one of them stops.
        Unit.PartOf ## PartOf=UNIT... ## Stopped and restarted along with these.
        Unit.Conflicts ## Conflicts=UNIT... ## Cannot run together with these.
        Unit.ConditionPathExists ## ConditionPathExists=PATH ## Started only when the path is there.
        Unit.StartLimitIntervalSec ## StartLimitIntervalSec=SECONDS ## The time in which StartLimitBurst starts are allowed.
        Unit.StartLimitBurst ## StartLimitBurst=NUMBER ## How many starts in that time before it is given up.
        Unit.OnFailure ## OnFailure=UNIT... ## Started when this one fails.
        Service.Type ## Type=simple | exec | forking | oneshot | notify | dbus | idle ## How systemd knows the service has started: simple at once, forking when the first process ends, oneshot when it is done, notify when it says so. ## simple exec forking oneshot notify dbus idle
        Service.ExecStart ## ExecStart=COMMAND ## What is run: the program by its whole path, with its arguments.
        Service.ExecStartPre ## ExecStartPre=COMMAND ## Run before ExecStart.
        Service.ExecStartPost ## ExecStartPost=COMMAND ## Run after ExecStart.
        Service.ExecStop ## ExecStop=COMMAND ## What stops the service; without it the process is signalled.
        Service.ExecReload ## ExecReload=COMMAND ## What "reload" does: /bin/kill -HUP $MAINPID
        Service.Restart ## Restart=no | always | on-success | on-failure | on-abnormal | on-abort | on-watchdog ## When the service is started again after it ended. ## no always on-success on-failure on-abnormal on-abort on-watchdog
        Service.RestartSec ## RestartSec=SECONDS ## How long to wait before starting it again.
        Service.User ## User=NAME ## The user it runs as.
        Service.Group ## Group=NAME ## The group it runs as.
        Service.WorkingDirectory ## WorkingDirectory=DIRECTORY ## The directory it is started in.
        Service.Environment ## Environment=NAME=VALUE... ## Variables for the service.
        Service.EnvironmentFile ## EnvironmentFile=FILE ## A file of NAME=VALUE lines; with - in front, a missing file is no error.
        Service.PIDFile ## PIDFile=FILE ## Where a forking service writes its main process's id.
        Service.TimeoutStartSec ## TimeoutStartSec=SECONDS ## How long starting may take.
        Service.TimeoutStopSec ## TimeoutStopSec=SECONDS ## How long stopping may take before it is killed.
        Service.RemainAfterExit ## RemainAfterExit=yes | no ## Whether a oneshot counts as active after its command ended. ## yes no
        Service.StandardOutput ## StandardOutput=journal | inherit | null | file:PATH | append:PATH ## Where what it writes goes. ## journal inherit null file: append:
        Service.StandardError ## StandardError=journal | inherit | null | file:PATH | append:PATH ## Where its errors go. ## journal inherit null file: append:
        Service.SyslogIdentifier ## SyslogIdentifier=NAME ## The name its lines have in the log.
        Service.LimitNOFILE ## LimitNOFILE=NUMBER ## How many files it may have open.
        Service.KillMode ## KillMode=control-group | mixed | process | none ## Which processes are ended when it is stopped. ## control-group mixed process none
        Service.KillSignal ## KillSignal=SIGNAL ## The signal that asks it to end (SIGTERM). ## SIGTERM SIGINT SIGQUIT SIGHUP
        Service.PrivateTmp ## PrivateTmp=yes | no ## A /tmp of its own. ## yes no
        Service.ProtectSystem ## ProtectSystem=no | yes | full | strict ## How much of the system it may only read: strict is all of it. ## no yes full strict
        Service.ProtectHome ## ProtectHome=no | yes | read-only | tmpfs ## Whether it sees the home directories. ## no yes read-only tmpfs
        Service.NoNewPrivileges ## NoNewPrivileges=yes | no ## It and its children can gain no privileges. ## yes no
        Service.ReadWritePaths ## ReadWritePaths=PATH... ## What it may write, under ProtectSystem.
        Service.RuntimeDirectory ## RuntimeDirectory=NAME ## A directory under /run made for it, and removed when it stops.
        Service.StateDirectory ## StateDirectory=NAME ## A directory under /var/lib made for it.
        Service.LogsDirectory ## LogsDirectory=NAME ## A directory under /var/log made for it.
        Service.AmbientCapabilities ## AmbientCapabilities=CAPABILITY... ## What it may do without being root: CAP_NET_BIND_SERVICE for ports under 1024. ## CAP_NET_BIND_SERVICE
        Service.UMask ## UMask=MASK ## The permissions its new files do not get (0022).
        Service.MemoryMax ## MemoryMax=SIZE ## The most memory it may use (512M).
        Service.CPUQuota ## CPUQuota=PERCENT ## The most processor time it may use (50%).
        Service.WatchdogSec ## WatchdogSec=SECONDS ## It is restarted when it has not said it is alive for so long.
        Install.WantedBy ## WantedBy=TARGET ## Enabled, it is started along with this: multi-user.target is the running system. ## multi-user.target graphical.target default.target timers.target sockets.target
        Install.RequiredBy ## RequiredBy=UNIT... ## Enabled, these need it.
        Install.Alias ## Alias=NAME... ## Other names it has once it is enabled.
        Install.Also ## Also=UNIT... ## Enabled and disabled along with it.
        Timer.OnCalendar ## OnCalendar=WHEN ## At these times: daily, weekly, *-*-* 03:00:00, Mon..Fri 08:00. ## hourly daily weekly monthly
        Timer.OnBootSec ## OnBootSec=TIME ## So long after the system started.
        Timer.OnUnitActiveSec ## OnUnitActiveSec=TIME ## So long after the unit was last started.
        Timer.OnUnitInactiveSec ## OnUnitInactiveSec=TIME ## So long after the unit last ended.
        Timer.Persistent ## Persistent=true | false ## A run that was missed while the system was off is made up at the next start. ## true false
        Timer.RandomizedDelaySec ## RandomizedDelaySec=TIME ## Each run is put off by up to so long, by chance.
        Timer.AccuracySec ## AccuracySec=TIME ## How exact the time has to be (1min).
        Timer.Unit ## Unit=UNIT ## What the timer starts; without it, the service of the timer's name.
        Socket.ListenStream ## ListenStream=PORT | ADDRESS:PORT | PATH ## A TCP port or a Unix socket to listen on.
        Socket.ListenDatagram ## ListenDatagram=PORT | ADDRESS:PORT ## A UDP port to listen on.
        Socket.Accept ## Accept=yes | no ## Whether a service is started for each connection. ## yes no
        Socket.SocketUser ## SocketUser=NAME ## The owner of a Unix socket.
        Socket.SocketMode ## SocketMode=MODE ## The permissions of a Unix socket (0660).
        Mount.What ## What=DEVICE ## What is mounted.
        Mount.Where ## Where=DIRECTORY ## Where it is mounted: the unit has to be named after it.
        Mount.Type ## Type=FILESYSTEM ## Its file system. ## ext4 xfs nfs cifs tmpfs
        Mount.Options ## Options=OPTION,... ## Its mount options.
        """;

    // ---- php.ini: the settings PHP takes at startup ---------------------------------

    // The owner's own words; php.net/ini.list is not shipped.
    private const string PhpIniWords = """
        memory_limit ## memory_limit = 128M ## The most memory one script may use (-1: any).
        upload_max_filesize ## upload_max_filesize = 2M ## The largest file that can be uploaded.
        post_max_size ## post_max_size = 8M ## The largest request body: at least upload_max_filesize.
        max_execution_time ## max_execution_time = 30 ## How many seconds a script may run (0: any).
        max_input_time ## max_input_time = 60 ## How many seconds reading the request may take.
        max_input_vars ## max_input_vars = 1000 ## How many fields a form may have.
        max_file_uploads ## max_file_uploads = 20 ## How many files one request may upload.
        file_uploads ## file_uploads = On ## Whether uploads are taken. ## On Off
        display_errors ## display_errors = Off ## Whether errors are shown on the page: Off on a server people use. ## On Off stderr
        display_startup_errors ## display_startup_errors = Off ## Whether errors of PHP's own start are shown. ## On Off
        log_errors ## log_errors = On ## Whether errors are logged. ## On Off
        error_log ## error_log = FILE ## Where errors are logged.
        error_reporting ## error_reporting = E_ALL ## Which errors are reported. ## E_ALL E_ALL&~E_DEPRECATED&~E_STRICT E_ALL&~E_NOTICE
        date.timezone ## date.timezone = Europe/Amsterdam ## The time zone times are said in. ## UTC
        short_open_tag ## short_open_tag = Off ## Whether <? opens PHP as <?php does. ## On Off
        expose_php ## expose_php = Off ## Whether PHP says its version in a header. ## On Off
        allow_url_fopen ## allow_url_fopen = On ## Whether files can be opened by URL. ## On Off
        allow_url_include ## allow_url_include = Off ## Whether code can be included by URL: Off. ## On Off
        disable_functions ## disable_functions = NAME,... ## Functions scripts may not call.
        open_basedir ## open_basedir = DIRECTORY:... ## The directories scripts may open files in.
        default_charset ## default_charset = "UTF-8" ## The charset of what is written.
        output_buffering ## output_buffering = 4096 ## How much output is held before it is sent. ## On Off 4096
        session.save_path ## session.save_path = DIRECTORY ## Where sessions are kept.
        session.gc_maxlifetime ## session.gc_maxlifetime = 1440 ## After how many idle seconds a session may be thrown away.
        session.cookie_secure ## session.cookie_secure = On ## The session's cookie only goes over HTTPS. ## On Off
        session.cookie_httponly ## session.cookie_httponly = On ## Scripts in the page cannot read the session's cookie. ## On Off
        session.cookie_samesite ## session.cookie_samesite = Lax ## Whether the cookie goes along with requests from other sites. ## Lax Strict None
        opcache.enable ## opcache.enable = 1 ## Whether compiled scripts are kept. ## 1 0
        opcache.memory_consumption ## opcache.memory_consumption = 128 ## How many megabytes of compiled scripts are kept.
        opcache.max_accelerated_files ## opcache.max_accelerated_files = 10000 ## How many scripts are kept.
        opcache.validate_timestamps ## opcache.validate_timestamps = 1 ## Whether a script is looked at for changes; 0 needs a reload after each deployment. ## 1 0
        opcache.revalidate_freq ## opcache.revalidate_freq = 2 ## Every how many seconds a script is looked at for changes.
        extension ## extension = NAME ## Loads an extension.
        zend_extension ## zend_extension = NAME ## Loads an extension of the engine (opcache, xdebug).
        upload_tmp_dir ## upload_tmp_dir = DIRECTORY ## Where uploads are kept until the script takes them.
        sys_temp_dir ## sys_temp_dir = DIRECTORY ## Where temporary files go.
        cgi.fix_pathinfo ## cgi.fix_pathinfo = 0 ## Whether PHP guesses the script from the path: 0 behind nginx. ## 0 1
        realpath_cache_size ## realpath_cache_size = 4096K ## How much is kept of resolved paths.
        default_socket_timeout ## default_socket_timeout = 60 ## How many seconds a network read may take.
        """;

    // ---- PHP-FPM pool files (www.conf) ----------------------------------------------

    // The owner's own words; php-fpm.conf(5) is not shipped.
    private const string FpmWords = """
        user ## user = NAME ## The user the pool's processes run as.
        group ## group = NAME ## The group they run as.
        listen ## listen = /run/php/php-fpm.sock | 127.0.0.1:9000 ## The socket or port the pool takes requests on.
        listen.owner ## listen.owner = NAME ## The owner of the socket: the web server's user.
        listen.group ## listen.group = NAME ## The group of the socket.
        listen.mode ## listen.mode = 0660 ## The permissions of the socket.
        pm ## pm = static | dynamic | ondemand ## How processes are kept: a fixed number, between limits, or only while there is work. ## static dynamic ondemand
        pm.max_children ## pm.max_children = NUMBER ## The most processes at once: the most requests served at once.
        pm.start_servers ## pm.start_servers = NUMBER ## How many processes there are to begin with (dynamic).
        pm.min_spare_servers ## pm.min_spare_servers = NUMBER ## The fewest idle processes kept (dynamic).
        pm.max_spare_servers ## pm.max_spare_servers = NUMBER ## The most idle processes kept (dynamic).
        pm.max_requests ## pm.max_requests = NUMBER ## After so many requests a process is replaced (0: never).
        pm.process_idle_timeout ## pm.process_idle_timeout = 10s ## After so long idle a process is ended (ondemand).
        pm.status_path ## pm.status_path = /status ## A path that answers with the pool's numbers.
        request_terminate_timeout ## request_terminate_timeout = SECONDS ## A request that takes longer is ended (0: never).
        request_slowlog_timeout ## request_slowlog_timeout = SECONDS ## A request that takes longer is written to the slow log.
        slowlog ## slowlog = FILE ## The slow log.
        catch_workers_output ## catch_workers_output = yes ## Whether what scripts write to stderr goes to the log. ## yes no
        clear_env ## clear_env = no ## Whether the environment is emptied for the processes. ## yes no
        php_admin_value ## php_admin_value[NAME] = VALUE ## A setting of php.ini that scripts cannot change.
        php_admin_flag ## php_admin_flag[NAME] = on | off ## The same, for a setting that is on or off. ## on off
        php_value ## php_value[NAME] = VALUE ## A setting of php.ini for this pool.
        env ## env[NAME] = VALUE ## A variable for the scripts.
        """;

    // ---- MySQL/MariaDB server options (the [mysqld] section) ------------------------

    // The owner's own words; mysqld's option reference is not shipped.
    private const string MySqlWords = """
        bind-address ## bind-address = 127.0.0.1 ## The address the server listens on: 127.0.0.1 is this computer alone.
        port ## port = 3306 ## The port.
        socket ## socket = FILE ## The Unix socket.
        datadir ## datadir = DIRECTORY ## Where the databases are.
        user ## user = mysql ## The user the server runs as.
        pid-file ## pid-file = FILE ## Where the server writes its process id.
        max_connections ## max_connections = 151 ## How many clients at once.
        max_allowed_packet ## max_allowed_packet = 64M ## The largest statement or row.
        innodb_buffer_pool_size ## innodb_buffer_pool_size = 1G ## How much memory InnoDB keeps its data in: most of a database server's memory.
        innodb_log_file_size ## innodb_log_file_size = 256M ## The size of InnoDB's log.
        innodb_flush_log_at_trx_commit ## innodb_flush_log_at_trx_commit = 1 ## 1: every commit is on disk (safe); 2 or 0: once a second (faster). ## 0 1 2
        innodb_file_per_table ## innodb_file_per_table = 1 ## Each table in a file of its own. ## 0 1
        key_buffer_size ## key_buffer_size = 32M ## Memory for MyISAM's indexes.
        tmp_table_size ## tmp_table_size = 64M ## The largest temporary table kept in memory.
        max_heap_table_size ## max_heap_table_size = 64M ## The largest MEMORY table.
        table_open_cache ## table_open_cache = 4000 ## How many tables are kept open.
        thread_cache_size ## thread_cache_size = 16 ## How many threads are kept for the next clients.
        slow_query_log ## slow_query_log = 1 ## Whether slow statements are logged. ## 0 1
        slow_query_log_file ## slow_query_log_file = FILE ## Where they are logged.
        long_query_time ## long_query_time = 2 ## From how many seconds a statement is slow.
        log_error ## log_error = FILE ## Where errors are logged.
        general_log ## general_log = 0 ## Whether every statement is logged. ## 0 1
        general_log_file ## general_log_file = FILE ## Where they are logged.
        character-set-server ## character-set-server = utf8mb4 ## The character set of new databases. ## utf8mb4 utf8 latin1
        collation-server ## collation-server = utf8mb4_unicode_ci ## The collation of new databases. ## utf8mb4_unicode_ci utf8mb4_general_ci utf8mb4_0900_ai_ci
        default-storage-engine ## default-storage-engine = InnoDB ## The engine of new tables. ## InnoDB MyISAM
        sql_mode ## sql_mode = MODE,... ## How strict the server is with statements and values.
        skip-name-resolve ## skip-name-resolve ## Clients are known by address, not by name.
        server-id ## server-id = 1 ## The server's number in replication.
        log_bin ## log_bin = FILE ## Writes the binary log - what replication and point-in-time recovery read.
        binlog_format ## binlog_format = ROW ## What the binary log holds. ## ROW STATEMENT MIXED
        expire_logs_days ## expire_logs_days = 7 ## After how many days binary logs are removed.
        wait_timeout ## wait_timeout = 28800 ## After how many idle seconds a connection is closed.
        lower_case_table_names ## lower_case_table_names = 0 ## Whether table names are told apart by case. ## 0 1 2
        !includedir ## !includedir DIRECTORY ## Reads every .cnf file of a directory.
        """;

    // ---- Dockerfile: the instructions it is built from ---------------------------------

    // The owner's own words; the Dockerfile reference is not shipped.
    private const string DockerWords = """
        FROM ## FROM IMAGE[:TAG] [AS NAME] ## The image this one is built on.
        RUN ## RUN COMMAND ## Runs a command while the image is built.
        CMD ## CMD ["PROGRAM", "ARGUMENT"] ## What a container of the image runs, unless it is told otherwise.
        ENTRYPOINT ## ENTRYPOINT ["PROGRAM", "ARGUMENT"] ## What a container always runs; CMD is then its arguments.
        COPY ## COPY [--chown=USER:GROUP] SOURCE... TARGET ## Copies files into the image.
        ADD ## ADD SOURCE... TARGET ## Like COPY, and unpacks archives and fetches URLs.
        WORKDIR ## WORKDIR DIRECTORY ## The directory the instructions that follow, and the container, work in.
        ENV ## ENV NAME=VALUE ## A variable, while building and in the container.
        ARG ## ARG NAME[=DEFAULT] ## A variable for the build alone (--build-arg).
        EXPOSE ## EXPOSE PORT[/PROTOCOL] ## Says which port the container listens on.
        VOLUME ## VOLUME ["PATH"] ## A directory that is kept outside the container.
        USER ## USER NAME[:GROUP] ## The user the instructions that follow, and the container, run as.
        LABEL ## LABEL NAME=VALUE ## Something said about the image.
        HEALTHCHECK ## HEALTHCHECK [--interval=TIME] CMD COMMAND ## A command that says whether the container is well.
        SHELL ## SHELL ["PROGRAM", "ARGUMENT"] ## The shell RUN uses.
        STOPSIGNAL ## STOPSIGNAL SIGNAL ## The signal that asks the container to stop.
        ONBUILD ## ONBUILD INSTRUCTION ## An instruction for the images built on this one.
        """;

    // ---- Docker Compose (the compose-spec file a compose.yaml is written in) --------

    // The owner's own words; the compose specification is not shipped.
    private const string ComposeWords = """
        services ## services: ## The containers, each under its name.
        image ## image: NAME[:TAG] ## The image the container is made from.
        build ## build: DIRECTORY ## Builds the image from a Dockerfile there.
        context ## context: DIRECTORY ## Under build: the directory that is built from.
        dockerfile ## dockerfile: FILE ## Under build: the Dockerfile.
        container_name ## container_name: NAME ## The container's name.
        command ## command: COMMAND ## In place of the image's CMD.
        entrypoint ## entrypoint: COMMAND ## In place of the image's ENTRYPOINT.
        environment ## environment: ## Variables for the container, as NAME: value or - NAME=value.
        env_file ## env_file: FILE ## A file of NAME=value lines.
        ports ## ports: ## Ports of this computer that lead into the container: - "8080:80".
        expose ## expose: ## Ports other containers can reach.
        volumes ## volumes: ## Directories and volumes mounted into the container: - ./data:/var/lib/data.
        networks ## networks: ## The networks the container is on.
        depends_on ## depends_on: ## The services that are started first.
        restart ## restart: no | always | on-failure | unless-stopped ## When the container is started again. ## "no" always on-failure unless-stopped
        healthcheck ## healthcheck: ## How it is told whether the container is well: test, interval, timeout, retries.
        test ## test: ["CMD", "PROGRAM", "ARGUMENT"] ## Under healthcheck: the command.
        interval ## interval: TIME ## Under healthcheck: how often.
        timeout ## timeout: TIME ## Under healthcheck: how long it may take.
        retries ## retries: NUMBER ## Under healthcheck: how many failures make it unwell.
        labels ## labels: ## Things said about the container.
        working_dir ## working_dir: DIRECTORY ## The directory the container works in.
        user ## user: NAME | UID:GID ## The user the container runs as.
        logging ## logging: ## Where the container's output goes: driver, options.
        network_mode ## network_mode: bridge | host | none ## How the container is networked. ## bridge host none
        extra_hosts ## extra_hosts: ## Names the container knows: - "name:address".
        privileged ## privileged: true | false ## Whether the container may do what root on this computer may. ## true false
        stdin_open ## stdin_open: true | false ## Keeps the container's input open. ## true false
        tty ## tty: true | false ## Gives the container a terminal. ## true false
        """;

    // ---- HTML: tags and the attributes they take ----------------------------------------

    // The owner's own words; MDN's element reference is not shipped.
    private const string HtmlTags = """
        a ## <a href="URL"> ## A link. ## href target rel download
        p ## <p> ## A paragraph.
        div ## <div> ## A block that means nothing by itself.
        span ## <span> ## A stretch of text that means nothing by itself.
        h1 ## <h1> ## The page's heading.
        h2 ## <h2> ## A heading under it.
        h3 ## <h3> ## A heading a level further down.
        ul ## <ul> ## A list without numbers; its items are <li>.
        ol ## <ol> ## A numbered list; its items are <li>. ## start reversed type
        li ## <li> ## An item of a list.
        img ## <img src="URL" alt="TEXT"> ## A picture. ## src alt width height loading srcset
        br ## <br> ## A line break.
        hr ## <hr> ## A line between parts.
        table ## <table> ## A table: rows <tr> of cells <td>.
        thead ## <thead> ## The rows of a table's headings.
        tbody ## <tbody> ## The rows of a table's body.
        tr ## <tr> ## A row of a table.
        th ## <th> ## A heading cell. ## colspan rowspan scope
        td ## <td> ## A cell. ## colspan rowspan
        form ## <form action="URL" method="post"> ## A form. ## action method enctype autocomplete novalidate
        input ## <input type="text" name="NAME"> ## A field of a form. ## type name value placeholder required disabled readonly checked min max step pattern autocomplete autofocus
        label ## <label for="ID"> ## What a field is called. ## for
        button ## <button type="submit"> ## A button. ## type name value disabled
        select ## <select name="NAME"> ## A list to choose from; its choices are <option>. ## name multiple required disabled
        option ## <option value="VALUE"> ## A choice of a list. ## value selected disabled
        textarea ## <textarea name="NAME" rows="4"> ## A field of several lines. ## name rows cols placeholder required disabled readonly
        html ## <html lang="en"> ## The whole document. ## lang
        head ## <head> ## What the page is, apart from what it shows.
        body ## <body> ## What the page shows.
        title ## <title> ## The page's title.
        meta ## <meta name="NAME" content="TEXT"> ## Something about the page. ## name content charset http-equiv property
        link ## <link rel="stylesheet" href="URL"> ## A file that belongs to the page. ## rel href type media sizes
        script ## <script src="URL"> ## JavaScript. ## src type defer async
        style ## <style> ## A style sheet.
        header ## <header> ## The head of the page or of a part.
        footer ## <footer> ## The foot of the page or of a part.
        nav ## <nav> ## The links that lead about.
        main ## <main> ## The page's own contents.
        section ## <section> ## A part with a heading.
        article ## <article> ## A piece that stands by itself.
        aside ## <aside> ## What stands beside the contents.
        strong ## <strong> ## Text that matters.
        em ## <em> ## Text that is stressed.
        code ## <code> ## Code.
        pre ## <pre> ## Text as it is written, spaces and line ends kept.
        blockquote ## <blockquote> ## A quotation.
        iframe ## <iframe src="URL"> ## Another page inside this one. ## src width height title loading sandbox
        video ## <video src="URL" controls> ## A video. ## src controls autoplay muted loop poster width height
        audio ## <audio src="URL" controls> ## A sound. ## src controls autoplay loop
        svg ## <svg viewBox="0 0 W H"> ## A drawing. ## viewBox width height xmlns
        """;

    /// <summary>
    /// Attributes shared by many elements, used for the hint on a name in HTML, or in PHP outside
    /// its code. Hint looks a word up here only when an = follows it directly. A word that follows
    /// &lt; or &lt;/ is looked up as a tag instead. The form column writes a value only for
    /// attributes that take one, as in href="URL"; boolean ones such as hidden, required and defer
    /// stand bare. The attributes each tag takes are listed in the fourth column of HtmlTags, not
    /// here.
    /// </summary>
    private const string HtmlAttributes = """
        id ## id="NAME" ## A name the element alone has.
        class ## class="NAME ..." ## The classes a style sheet knows it by.
        style ## style="PROPERTY: VALUE" ## Styles for this element alone.
        title ## title="TEXT" ## What is said while the mouse rests on it.
        lang ## lang="en" ## The language of its text.
        hidden ## hidden ## Not shown.
        tabindex ## tabindex="0" ## Its place in the order Tab goes round.
        href ## href="URL" ## Where a link leads.
        src ## src="URL" ## The file that is shown or run.
        alt ## alt="TEXT" ## What stands for a picture that is not seen.
        type ## type="..." ## What kind of field, button or script it is.
        name ## name="NAME" ## The name a field's value is sent under.
        value ## value="TEXT" ## A field's value.
        placeholder ## placeholder="TEXT" ## What an empty field shows.
        required ## required ## The field has to be filled in.
        disabled ## disabled ## Cannot be used.
        readonly ## readonly ## Cannot be changed.
        checked ## checked ## Ticked.
        selected ## selected ## Chosen.
        target ## target="_blank" ## Where a link opens.
        rel ## rel="..." ## What the linked file is to the page.
        action ## action="URL" ## Where a form is sent.
        method ## method="post" ## How a form is sent: get or post.
        for ## for="ID" ## The field a label is of.
        width ## width="NUMBER" ## Its width.
        height ## height="NUMBER" ## Its height.
        charset ## charset="utf-8" ## The page's encoding.
        content ## content="TEXT" ## What a meta says.
        defer ## defer ## The script runs when the page has been read.
        async ## async ## The script runs as soon as it has arrived.
        loading ## loading="lazy" ## Fetched only when it comes into sight.
        """;

    // ---- CSS properties ('## VALUE...' = values) -----------------------------------------

    private const string CssWords = """
        color ## color: COLOR ## The colour of text. ## inherit currentColor transparent black white red
        background ## background: COLOR | IMAGE ... ## The background, all of it at once. ## none transparent
        background-color ## background-color: COLOR ## The colour behind. ## transparent
        background-image ## background-image: url(...) | linear-gradient(...) ## The picture behind. ## none
        background-size ## background-size: cover | contain | SIZE ## How large the picture behind is. ## cover contain auto
        background-position ## background-position: center | X Y ## Where the picture behind stands. ## center top bottom left right
        background-repeat ## background-repeat: repeat | no-repeat ## Whether the picture behind is repeated. ## repeat no-repeat repeat-x repeat-y
        border ## border: WIDTH STYLE COLOR ## The line round it: 1px solid #ccc. ## none solid dashed dotted
        border-radius ## border-radius: LENGTH ## How round its corners are.
        border-collapse ## border-collapse: collapse | separate ## Whether a table's cells share their borders. ## collapse separate
        margin ## margin: LENGTH ... ## The room outside it: top right bottom left. ## auto 0
        padding ## padding: LENGTH ... ## The room inside its border: top right bottom left. ## 0
        width ## width: LENGTH | % | auto ## Its width. ## auto 100% fit-content max-content min-content
        height ## height: LENGTH | % | auto ## Its height. ## auto 100% 100vh
        max-width ## max-width: LENGTH | none ## The widest it gets. ## none 100%
        min-width ## min-width: LENGTH ## The narrowest it gets. ## 0
        max-height ## max-height: LENGTH | none ## The highest it gets. ## none
        min-height ## min-height: LENGTH ## The lowest it gets. ## 0 100vh
        display ## display: block | inline | inline-block | flex | grid | none ## How it is laid out, and how its children are. ## block inline inline-block flex inline-flex grid none contents table
        position ## position: static | relative | absolute | fixed | sticky ## What its place is counted from. ## static relative absolute fixed sticky
        top ## top: LENGTH ## How far from the top edge. ## 0 auto
        right ## right: LENGTH ## How far from the right edge. ## 0 auto
        bottom ## bottom: LENGTH ## How far from the bottom edge. ## 0 auto
        left ## left: LENGTH ## How far from the left edge. ## 0 auto
        z-index ## z-index: NUMBER ## What it lies over, and under. ## auto
        overflow ## overflow: visible | hidden | scroll | auto ## What happens to what does not fit. ## visible hidden scroll auto
        float ## float: left | right | none ## Stands at one side, with text flowing round it. ## left right none
        clear ## clear: left | right | both ## Stands under what floats. ## left right both none
        flex ## flex: GROW SHRINK BASIS ## How a child of a flex box takes room: flex: 1. ## 1 auto none
        flex-direction ## flex-direction: row | column ## Which way a flex box lays its children out. ## row column row-reverse column-reverse
        flex-wrap ## flex-wrap: nowrap | wrap ## Whether its children go on in the next row. ## nowrap wrap
        justify-content ## justify-content: ... ## How children are spread along the box's direction. ## flex-start center flex-end space-between space-around space-evenly
        align-items ## align-items: ... ## How children stand across the box's direction. ## stretch flex-start center flex-end baseline
        gap ## gap: LENGTH ## The room between the children of a flex box or grid.
        grid-template-columns ## grid-template-columns: TRACK... ## A grid's columns: repeat(3, 1fr).
        grid-template-rows ## grid-template-rows: TRACK... ## A grid's rows.
        font ## font: STYLE WEIGHT SIZE/LINE-HEIGHT FAMILY ## The letters, all at once.
        font-family ## font-family: NAME, ... ## The typeface, with what to use in its place. ## sans-serif serif monospace system-ui
        font-size ## font-size: LENGTH ## The size of the letters. ## 1rem 1em 100% small large
        font-weight ## font-weight: normal | bold | 100-900 ## How heavy the letters are. ## normal bold 400 500 600 700
        font-style ## font-style: normal | italic ## Upright or italic. ## normal italic
        line-height ## line-height: NUMBER | LENGTH ## How high a line is. ## normal 1.5
        text-align ## text-align: left | right | center | justify ## How lines stand in their block. ## left right center justify
        text-decoration ## text-decoration: none | underline | line-through ## Lines under or through text. ## none underline line-through
        text-transform ## text-transform: none | uppercase | lowercase | capitalize ## Capitals and small letters. ## none uppercase lowercase capitalize
        white-space ## white-space: normal | nowrap | pre | pre-wrap ## What becomes of spaces and line ends. ## normal nowrap pre pre-wrap pre-line
        word-break ## word-break: normal | break-all | break-word ## Where a long word may be broken. ## normal break-all keep-all break-word
        letter-spacing ## letter-spacing: LENGTH ## The room between letters. ## normal
        vertical-align ## vertical-align: baseline | top | middle | bottom ## How it stands in its line or cell. ## baseline top middle bottom
        opacity ## opacity: 0-1 ## How much it lets through. ## 0 0.5 1
        visibility ## visibility: visible | hidden ## Whether it is seen (its room is kept). ## visible hidden
        cursor ## cursor: pointer | default | ... ## What the mouse's pointer looks like over it. ## pointer default text move not-allowed grab
        box-shadow ## box-shadow: X Y BLUR SPREAD COLOR ## A shadow. ## none
        box-sizing ## box-sizing: border-box | content-box ## Whether width and height count the padding and border. ## border-box content-box
        transition ## transition: PROPERTY DURATION ... ## Changes that take their time: transition: color .2s.
        transform ## transform: translate(...) | rotate(...) | scale(...) ## Moves, turns or scales it. ## none
        animation ## animation: NAME DURATION ... ## Plays @keyframes.
        content ## content: "TEXT" ## What ::before and ::after put in. ## ""
        list-style ## list-style: none | disc | decimal ## The marks of a list. ## none disc circle square decimal
        outline ## outline: WIDTH STYLE COLOR ## A line round it that takes no room. ## none
        pointer-events ## pointer-events: auto | none ## Whether the mouse acts on it. ## auto none
        object-fit ## object-fit: cover | contain | fill ## How a picture fills its box. ## cover contain fill none scale-down
        user-select ## user-select: auto | none | text | all ## Whether its text can be selected. ## auto none text all
        """;

    // ---- CSS at-rules: not properties but what a style sheet can say ----------------

    private const string CssRules = """
        @media ## @media (max-width: 600px) { } ## Rules for screens that match.
        @import ## @import url("FILE.css"); ## Reads another style sheet here.
        @font-face ## @font-face { font-family: NAME; src: url(...); } ## A typeface of your own.
        @keyframes ## @keyframes NAME { from { } to { } } ## The steps of an animation.
        @supports ## @supports (PROPERTY: VALUE) { } ## Rules for browsers that know it.
        @charset ## @charset "UTF-8"; ## The style sheet's encoding.
        """;

    // ---- JavaScript: browser and Node words ----------------------------------------------

    private const string JavaScriptWords = """
        console ## console.log(...values) ## Writes to the console: log, warn, error.
        document ## document ## The page: querySelector, getElementById, createElement.
        window ## window ## The browser's window.
        JSON ## JSON.parse(text) | JSON.stringify(value) ## JSON as a value, and a value as JSON.
        Math ## Math.round(x) | Math.max(...) | Math.random() ## Arithmetic.
        Promise ## new Promise((resolve, reject) => { }) ## A value that comes later.
        setTimeout ## setTimeout(function, milliseconds) ## Calls a function once, after a while.
        setInterval ## setInterval(function, milliseconds) ## Calls a function again and again.
        clearTimeout ## clearTimeout(id) ## Gives a setTimeout up.
        clearInterval ## clearInterval(id) ## Stops a setInterval.
        fetch ## fetch(url, options): Promise<Response> ## Asks a server; the answer comes later.
        parseInt ## parseInt(text, radix) ## A text as a whole number.
        parseFloat ## parseFloat(text) ## A text as a number.
        isNaN ## isNaN(value) ## Whether it is not a number.
        encodeURIComponent ## encodeURIComponent(text) ## Safe to put into a URL.
        decodeURIComponent ## decodeURIComponent(text) ## What a URL's part was before it was made safe.
        require ## require('module') ## Loads a module (Node).
        function ## function name(arguments) { } ## Defines a function.
        async ## async function name() { await ...; } ## A function that can wait for promises.
        await ## await promise ## Waits for a promise's value.
        const ## const name = value; ## A name whose value does not change.
        let ## let name = value; ## A variable of the block.
        import ## import { name } from 'module'; ## Takes names from another module.
        export ## export function name() { } ## Lets other modules take it.
        """;

    /// <summary>
    /// Methods and properties reached after a dot, keyed without the dot. In Hint, a word directly
    /// after a . is looked up here first and then among JavaScriptWords. A word with no dot in
    /// front is looked up only among JavaScriptWords; this table is searched otherwise only for the
    /// name of an enclosing call. Where the owner is fixed, the form column names it: console.log,
    /// document.getElementById, Object.keys. Words offers this table after a dot, together with the
    /// names the file itself has after a dot.
    /// </summary>
    private const string JavaScriptMembers = """
        length ## .length ## How many elements, or characters.
        push ## .push(...items) ## Adds at the end of an array.
        pop ## .pop() ## Takes the last element off.
        shift ## .shift() ## Takes the first element off.
        slice ## .slice(start, end) ## A part of an array or string.
        splice ## .splice(start, deleteCount, ...items) ## Takes elements out, and puts others in.
        map ## .map(item => ...) ## Each element, changed.
        filter ## .filter(item => ...) ## The elements the function says true of.
        reduce ## .reduce((sum, item) => ..., initial) ## One value made of all of them.
        forEach ## .forEach(item => ...) ## Calls the function for each element.
        find ## .find(item => ...) ## The first element the function says true of.
        includes ## .includes(value) ## Whether it has that value.
        indexOf ## .indexOf(value) ## Where a value first stands; -1 when nowhere.
        join ## .join(separator) ## The elements as one text.
        split ## .split(separator) ## A text as an array.
        replace ## .replace(pattern, replacement) ## A text with a part replaced.
        trim ## .trim() ## Without the spaces at both ends.
        toLowerCase ## .toLowerCase() ## In small letters.
        toUpperCase ## .toUpperCase() ## In capitals.
        startsWith ## .startsWith(text) ## Whether it starts with that.
        endsWith ## .endsWith(text) ## Whether it ends with that.
        then ## .then(value => ...) ## What is done with a promise's value when it comes.
        catch ## .catch(error => ...) ## What is done when a promise fails.
        log ## console.log(...values) ## Writes to the console.
        error ## console.error(...values) ## Writes an error to the console.
        stringify ## JSON.stringify(value) ## A value as JSON.
        parse ## JSON.parse(text) ## JSON as a value.
        getElementById ## document.getElementById(id) ## The element of that id.
        querySelector ## .querySelector(selector) ## The first element a CSS selector matches.
        querySelectorAll ## .querySelectorAll(selector) ## Every element a CSS selector matches.
        addEventListener ## .addEventListener(type, listener) ## Calls the listener when that happens: 'click', 'input', 'submit'.
        createElement ## document.createElement(tag) ## Makes an element.
        appendChild ## .appendChild(element) ## Puts an element inside, at the end.
        classList ## .classList.add(name) | .remove(name) | .toggle(name) ## The element's classes.
        textContent ## .textContent ## The element's text.
        innerHTML ## .innerHTML ## The element's contents, as HTML.
        setAttribute ## .setAttribute(name, value) ## Sets an attribute.
        preventDefault ## event.preventDefault() ## Stops what the browser would do by itself.
        toString ## .toString() ## As a text.
        keys ## Object.keys(object) ## An object's names.
        """;

    // ---- Python ---------------------------------------------------------------------------

    // The owner's own words; the Python reference is not shipped.
    private const string PythonWords = """
        print ## print(*values, sep=" ", end="\n", file=None) ## Writes its values.
        len ## len(object) ## How many elements, or characters.
        range ## range(start, stop, step) ## The numbers from start up to, not including, stop.
        open ## open(file, mode="r", encoding=None) ## Opens a file: "r" to read, "w" to write anew, "a" to add.
        str ## str(object) ## As a text.
        int ## int(value, base=10) ## As a whole number.
        float ## float(value) ## As a number with a fraction.
        bool ## bool(value) ## As true or false.
        list ## list(iterable) ## A list.
        dict ## dict(mapping) ## A dictionary.
        set ## set(iterable) ## A set: each value once.
        tuple ## tuple(iterable) ## A tuple.
        enumerate ## enumerate(iterable, start=0) ## Each element with its number.
        zip ## zip(*iterables) ## The elements of several, side by side.
        sorted ## sorted(iterable, key=None, reverse=False) ## A sorted list.
        reversed ## reversed(sequence) ## The other way round.
        sum ## sum(iterable) ## The sum.
        min ## min(iterable) ## The smallest.
        max ## max(iterable) ## The largest.
        abs ## abs(number) ## Without its sign.
        round ## round(number, ndigits=None) ## Rounded.
        isinstance ## isinstance(object, classinfo) ## Whether it is of that class.
        type ## type(object) ## What class it is of.
        input ## input(prompt="") ## Reads a line.
        any ## any(iterable) ## Whether one of them is true.
        all ## all(iterable) ## Whether all of them are true.
        map ## map(function, iterable) ## Each element, changed.
        filter ## filter(function, iterable) ## The elements the function says true of.
        getattr ## getattr(object, name, default) ## An attribute by its name.
        hasattr ## hasattr(object, name) ## Whether it has an attribute of that name.
        super ## super().__init__() ## The class this one is built on.
        def ## def name(arguments): ## Defines a function.
        class ## class Name(Base): ## Defines a class.
        import ## import module ## Brings a module in.
        from ## from module import name ## Brings names of a module in.
        with ## with open(file) as f: ## Uses something and lets go of it afterwards.
        try ## try: ... except Exception as e: ... finally: ## Runs a block, and catches what it raises.
        lambda ## lambda x: x * 2 ## A function of one expression.
        """;

    /// <summary>
    /// Methods of lists, dictionaries, strings, bytes and files, keyed without the dot. They are
    /// used the same way as the JavaScript members: Hint looks them up first after a dot, and Words
    /// offers them after a dot. The form of join puts the separator in front
    /// (separator.join(iterable)), as Python writes it. The key sort here, which sorts in place,
    /// and the key sorted in PythonWords are separate keys in separate tables.
    /// </summary>
    private const string PythonMembers = """
        append ## .append(item) ## Adds at the end of a list.
        extend ## .extend(iterable) ## Adds every element of another.
        insert ## .insert(index, item) ## Puts an element in at a place.
        remove ## .remove(item) ## Takes the first such element out.
        pop ## .pop(index=-1) ## Takes an element out and gives it.
        sort ## .sort(key=None, reverse=False) ## Sorts a list in place.
        keys ## .keys() ## A dictionary's keys.
        values ## .values() ## A dictionary's values.
        items ## .items() ## A dictionary's keys with their values.
        get ## .get(key, default=None) ## A dictionary's value for a key, or the default.
        update ## .update(other) ## Takes another dictionary's entries in.
        split ## .split(separator=None) ## A text as a list.
        join ## separator.join(iterable) ## Texts as one, with the separator between them.
        strip ## .strip() ## Without the spaces at both ends.
        replace ## .replace(old, new) ## A text with every old replaced.
        startswith ## .startswith(prefix) ## Whether it starts with that.
        endswith ## .endswith(suffix) ## Whether it ends with that.
        lower ## .lower() ## In small letters.
        upper ## .upper() ## In capitals.
        format ## .format(*values) ## A text with its {} filled in.
        find ## .find(text) ## Where a text first stands; -1 when nowhere.
        encode ## .encode("utf-8") ## A text as bytes.
        decode ## .decode("utf-8") ## Bytes as a text.
        read ## .read() ## A file's whole contents.
        write ## .write(text) ## Writes to a file.
        readlines ## .readlines() ## A file as a list of its lines.
        close ## .close() ## Closes a file.
        """;

}
