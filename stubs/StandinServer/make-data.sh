#!/usr/bin/env bash
# Makes the stand-in server's content files under data/content (catalogue TSV, pack DBs, 0.3 s
# FLAC tones, previews, artwork, extras and bonus zips, _wfCache files, EULAs, icons, the image
# zip, the master DB zip and FreeDBs.zip). Needs sox (with FLAC), sqlite3, zip and openssl.
set -euo pipefail
cd "$(dirname "$0")/data"
rm -rf content
C=content/_Common
mkdir -p "$C/Icons" "$C/EULA"
T=$(mktemp -d)
trap 'rm -rf "$T"' EXIT
mkdir -p "$T/Images" "$T/Icons"

# Encryption.getHashData: MD5, base64 without '=', then ReplaceInvalidChars ('/' and '+' -> '_').
hash() { printf %s "$1" | openssl md5 -binary | base64 | tr -d '=' | tr '/+' '__'; }

# Table `sound` as Models/SoundModel.cs maps it.
SCHEMA='CREATE TABLE sound (id INTEGER PRIMARY KEY, path TEXT NOT NULL, filename TEXT NOT NULL, description TEXT NOT NULL, start TEXT NOT NULL, length TEXT NOT NULL, hide_me INTEGER NOT NULL, bit_depth INTEGER NOT NULL, channels INTEGER NOT NULL, date_added TEXT NOT NULL, sample_rate INTEGER NOT NULL, type TEXT NOT NULL, folder TEXT NOT NULL'
for c in cd_title artist coding_history original_date originator_ref originator subcategory category comments episode frame_rate group library location project_name tape scene take track_title composer designer publisher genre keywords copyright recordist manufacturer notes microphone directory origination_time unique_id bpm mood short_id cue_number style; do SCHEMA+=", \"$c\" TEXT"; done
for c in timecode index rating sync_point has_region is_edited; do SCHEMA+=", \"$c\" INTEGER"; done
SCHEMA+=');'
ALL=""

printf 'SKU\tcompany\tlibrary_name\tshort_description\tlibrary_title\tprice\tpromo_text\tsound_count\tformat\tsample_rate\tdate_added\thas_alt_version\tcategory\tkeywords\tdetails_short\tdetails_long\tpath\temail\tsplit\tsale\tstripeID\tsale_start_date\tsale_end_date\n' > "$C/BraleViaList.tsv"

# pack SKU COMPANY NAME PRICE SALE STRIPE SALE_START SALE_END FOLDER "Sound=synth args"...
# Sound paths are written the way DatabaseManager.ReMappingPath rewrites them on download:
# D:/CP_Wav/{SKU}/{Folder}/{file}.wav -> {content base}/{PREFIX}/{SKU}/{Folder}/{file}.flac.
pack() {
    local sku=$1 company=$2 name=$3 price=$4 sale=$5 stripe=$6 start=$7 end=$8 folder=$9 p=${1%%-*}
    shift 9
    local d=content/$p/$sku sql="" n=0 s
    mkdir -p "$d/$folder/_wfCache"
    for s in "$@"; do
        local f=${s%%=*}
        sox -n -r 44100 -b 16 -c 1 "$d/$folder/$f.flac" synth 0.3 ${s#*=} vol 0.5 fade 0 0.3 0.05
        sox "$d/$folder/$f.flac" -t u8 -r 100 "$d/$folder/_wfCache/$f.wf"
        sql+="INSERT INTO sound (path, filename, description, start, length, hide_me, bit_depth, channels, date_added, sample_rate, type, folder, category, library, manufacturer, keywords, track_title) VALUES ('D:/CP_Wav/$sku/$folder/$f.wav', '$f.wav', '$f tone from $name', '0', '0.300', 0, 16, 1, '2025-01-15', 44100, 'WAV', 'D:\\CP_Wav\\$sku\\$folder', '$folder', '$name', '$company', '$(echo "$f" | tr A-Z a-z) tone', '$f');"
        n=$((n + 1))
    done
    sqlite3 "$d/$sku.db" "$SCHEMA $sql"
    ALL+=$sql
    sox "$d/$folder/"*.flac "$d/$sku.flac"
    sox "$d/$sku.flac" -n spectrogram -r -x 200 -y 129 -o "$d/$sku.png"
    cp "$d/$sku.png" "$T/Images/$(hash "$sku").png"
    echo "Extras for $name ($sku): stand-in read-me." > "$T/ReadMe.txt"
    (cd "$T" && zip -q -X "$OLDPWD/$d/$sku.zip" ReadMe.txt)
    sox -n -r 44100 -b 16 -c 1 "$T/Bonus.flac" synth 0.3 sine 523 vol 0.5
    (cd "$T" && zip -q -X "$OLDPWD/$d/${sku}B.zip" Bonus.flac)
    if [ ! -f "$C/Icons/$p.png" ]; then
        sox "$d/$sku.flac" -n spectrogram -r -x 100 -y 65 -o "$C/Icons/$p.png"
        cp "$C/Icons/$p.png" "$T/Icons/$(hash "$p").png"
        # Long enough to scroll: Agree unlocks only at the end of the agreement.
        { printf '{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}\\f0\\fs20{\\b %s End User License Agreement}\\par ' "$company"
          for i in $(seq 1 40); do printf 'Clause %d: stand-in licence for %s packs; use these test tones in any production.\\par ' "$i" "$p"; done
          printf '}\n'; } > "$C/EULA/$p.rtf"
    fi
    local alt=No
    [ "$p" = PSE ] && alt=Yes
    printf '%s\t%s\t%s\t%s\t%s\t%s\t%s\t%s\tFLAC\t44100\t2025-01-15\t%s\tTones\ttone test %s\t%s test tones\t%s: short test tones made for the stand-in server.\t%s/%s\tsales@%s.example.com\t10\t%s\t%s\t%s\t%s\n' \
        "$sku" "$company" "$name" "Short $name tones" "$name" "$price" "$([ -n "$sale" ] && echo "On sale" || echo "")" "$n" "$alt" \
        "$(echo "$p" | tr A-Z a-z)" "$n" "$name" "$p" "$sku" "$(echo "$p" | tr A-Z a-z)" "$sale" "$stripe" "$start" "$end" >> "$C/BraleViaList.tsv"
}

pack BBC-000 "BBC Archive" "BBC Archive" 0 "" "" "" "" SFX "Rain=whitenoise" "Bell=sine 880"
pack FTUS-000 "FreeToUseSounds" "FreeToUseSounds" 0 "" "" "" "" Tones "Low=sine 220" "High=sine 660"
pack PSE-0010A "Pro Stand-in Effects" "Impacts A" 19 "" acct_standinpse "" "" Impacts "Thud=sine 80" "Knock=square 200" "Crack=pinknoise"
pack PSE-0010B "Pro Stand-in Effects" "Impacts B" 29 "" acct_standinpse "" "" Impacts "Boom=sine 60" "Slam=triangle 150" "Snap=brownnoise"
pack SAL-0020 "Sale Sounds" "Whooshes" 30 15 acct_standinsal 2026-01-01 2027-12-31 Whooshes "Swish=pinknoise" "Swoosh=sine 300-1200"

(cd "$T" && zip -q -X -r "$OLDPWD/$C/Icons/_Icons_Images.zip" Images Icons)
sqlite3 "$T/master.db" "$SCHEMA $ALL"
zip -q -X -j "$C/MasterDB2021.zip" "$T/master.db"
zip -q -X -j "$C/FreeDBs.zip" content/BBC/BBC-000/BBC-000.db content/FTUS/FTUS-000/FTUS-000.db
